/*
 * Stores the user's license profile fields as indented JSON in a per-user application data folder.
 * Load reads and deserializes that file, and returns a new empty profile when the file is absent,
 * cannot be read or parsed, or holds a JSON null. Save creates the folder, overwrites the file,
 * and ignores any error.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows;

namespace vellefen;

public sealed class LicenseUserProfile
{
    internal static readonly string ProfileDirectory = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "Ralmenex", "VelleFen");
    private static readonly string ProfileFilePath = System.IO.Path.Combine(ProfileDirectory, "license_profile.json");

    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string Organization { get; set; } = string.Empty;
    public bool IsProfessional { get; set; }

    public static LicenseUserProfile Load()
    {
        try
        {
            if (System.IO.File.Exists(ProfileFilePath))
            {
                var json = System.IO.File.ReadAllText(ProfileFilePath);
                var profile = System.Text.Json.JsonSerializer.Deserialize<LicenseUserProfile>(json);
                // A file holding the JSON literal null deserializes to null, so it gets the empty
                // profile below.
                if (profile is not null) return profile;
            }
        }
        catch { }
        return new LicenseUserProfile();
    }

    public void Save()
    {
        try
        {
            // WriteAllText does not create missing folders, so the folder is created first; this
            // does nothing if it already exists.
            System.IO.Directory.CreateDirectory(ProfileDirectory);
            var json = System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(ProfileFilePath, json);
        }
        catch { }
    }
}
