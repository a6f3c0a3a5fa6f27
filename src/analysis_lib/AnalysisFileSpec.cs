/*
 * Holds the metadata for one staged video or image collection and persists it as JSON. The
 * constructors either fill it from a path, taking the file name and extension from it, or copy
 * every property of another instance. Save writes the serialized object to a file. Load reads it
 * back, throwing on a blank path, a missing file or a null result. IsVideo judges the content by
 * its extension alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;


namespace vellefen;

/// <summary>
/// Describes a single video or image collection staged by VelleFen.
/// </summary>
public class AnalysisFileSpec
{
    public string Filename { get; set; } = string.Empty;
    public string FullFilePath { get; set; } = string.Empty;
    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }
    public string ExperimentID { get; set; } = string.Empty;
    public string WellID { get; set; } = string.Empty;
    public string SceneID { get; set; } = string.Empty;
    public AnalysisContentType ContentType { get; set; }
    public string FileExtension { get; set; } = string.Empty;
    public TimeSpan TimePoint { get; set; }
    public string Description { get; set; } = string.Empty;

    public AnalysisFileSpec()
    {
    }

    public AnalysisFileSpec(string path, string description)
    {
        // For "data/clip.MP4", GetFileName gives "clip.MP4" and GetExtension gives ".MP4", with
        // its leading dot.
        Filename = Path.GetFileName(path) ?? string.Empty;
        FullFilePath = path;
        FileExtension = Path.GetExtension(path) ?? string.Empty;
        Description = description;
    }
    /// <summary>
    /// Runs the two-argument constructor first, so name, path, extension and description are set
    /// before ContentType.
    /// </summary>
    public AnalysisFileSpec(string path, string description, AnalysisContentType contentType) : this(path, description)
    {
        ContentType = contentType;
    }

    public AnalysisFileSpec(AnalysisFileSpec rhs)
    {
        ExperimentID = rhs.ExperimentID;
        SceneID = rhs.SceneID;
        WellID = rhs.WellID;
        ImageHeight = rhs.ImageHeight;
        ImageWidth = rhs.ImageWidth;
        Filename = rhs.Filename;
        FullFilePath = rhs.FullFilePath;
        ContentType = rhs.ContentType;
        FileExtension = rhs.FileExtension;
        TimePoint = rhs.TimePoint;
        Description = rhs.Description;
    }

    /// <summary>
    /// Empty parts still keep their separators, so all three empty gives "__".
    /// </summary>
    public string Id => $"{ExperimentID}_{WellID}_{SceneID}";

    public bool IsVideo
    {
        get
        {
            string ext = FileExtension;
            // Strips one leading dot so ".mp4" and "mp4" both match, and the set ignores case, so
            // ".MOV" counts as video.
            if (ext.StartsWith('.')) ext = ext[1..];
            return VideoExtensions.Contains(ext);
        }
    }

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "avi", "czi", "m16", "mkv", "mov", "mp4", "uri", "webm", "wmv"
    };

    public void Save(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new System.ArgumentException("Path cannot be null or empty.", nameof(path));
        }

        // The read-only Id and IsVideo are written too, but Load ignores them because they have no
        // setter.
        var jsonString = JsonSerializer.Serialize(this);
        File.WriteAllText(path, jsonString);

    }

    public static AnalysisFileSpec Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new System.ArgumentException("Path cannot be null or empty.", nameof(path));
        }

        if (!File.Exists(path))
        {
            throw new System.IO.FileNotFoundException("File not found.", path);
        }

        string jsonString = File.ReadAllText(path);
        // A JSON text of "null" deserializes to null, which the check below rejects.
        AnalysisFileSpec? spec = JsonSerializer.Deserialize<AnalysisFileSpec>(jsonString);

        if (spec == null)
        {
            throw new System.InvalidOperationException("Failed to deserialize AnalysisFileSpec from JSON.");
        }

        return spec;
    }
}
