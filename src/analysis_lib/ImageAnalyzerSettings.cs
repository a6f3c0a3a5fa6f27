/*
 * Stores the settings for analyzing one well and saves or loads them as JSON, the same way
 * ExperimentSettings does.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace vellefen
{
    public class ImageAnalyzerSettings
    {
        public int WellID { get; set; }
        public string WellName { get; set; } = string.Empty;
        public AssayType AnalysisType { get; set; }
        public string ModelPath { get; set; } = string.Empty;

        public string InputImageFolder { get; set; } = string.Empty;
        public string OutputImageAnalysisFolder { get; set; } = string.Empty;
        public string AnalysisDescription { get; set; } = string.Empty;
        public string AnalysisVersion { get; set; } = string.Empty;
        /// <summary>
        /// Both default to 1.0, and that default also applies when a loaded file omits them.
        /// </summary>
        public double MicronsPerPixel { get; set; } = 1.0;
        public double SecondsPerFrame { get; set; } = 1.0;
        public string OutputXmlPath { get; set; } = string.Empty;
        /// <summary>
        /// Both lists start empty rather than null, so they can be enumerated without checks unless
        /// the JSON explicitly sets them to null.
        /// </summary>
        public List<AnalysisFileSpec> InputImagePaths { get; set; } = new List<AnalysisFileSpec>();
        public List<AnalysisFileSpec> OutputImagesMeta { get; set; } = new List<AnalysisFileSpec>();

        #region Serialization Methods

        public string ToJson()
        {
            return JsonSerializer.Serialize<ImageAnalyzerSettings>(this);
        }

        public static ImageAnalyzerSettings FromJson(string json)
        {
            // JSON null maps to a default instance instead of returning null.
            return JsonSerializer.Deserialize<ImageAnalyzerSettings>(json) ?? new ImageAnalyzerSettings();
        }

        public void Save(string filePath)
        {
            try
            {
                string json = ToJson();
                File.WriteAllText(filePath, json);
            }
            catch (IOException ioEx)
            {
                // Only IOException is wrapped here; other exceptions, such as
                // UnauthorizedAccessException or serialization errors, propagate unchanged.
                throw new IOException($"Failed to save settings file: {filePath}", ioEx);
            }
        }

        public static ImageAnalyzerSettings Load(string filePath)
        {
            // A missing file throws FileNotFoundException before any read; other read failures
            // come straight from File.ReadAllText.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"Settings file not found: {filePath}");
            }

            string json = File.ReadAllText(filePath);
            return FromJson(json);
        }

        #endregion
    }
}
