using System;
using System.IO;
using System.Text.Json;

namespace vellefen
{
    /// <summary>
    /// Stores user preferences and recent data that should persist between sessions
    /// </summary>
    public class UserPreferences
    {
        /// <summary>
        /// Last used input folder path
        /// </summary>
        public string LastInputFolder { get; set; } = string.Empty;

        /// <summary>
        /// Last used output folder path
        /// </summary>
        public string LastOutputFolder { get; set; } = string.Empty;

        /// <summary>
        /// Gets the path to the user preferences directory
        /// </summary>
        private static string PreferencesDirectory
        {
            get
            {
                // When this environment variable holds a non-blank value, it replaces the per-user
                // application data folder entirely.
                string? overrideRoot = Environment.GetEnvironmentVariable("VELLEFEN_TEST_USER_PREFS_PATH");
                if (!string.IsNullOrWhiteSpace(overrideRoot))
                {
                    return overrideRoot;
                }

                var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appDataPath, "Ralmenex", "VelleFen");
            }
        }

        /// <summary>
        /// Gets the path to the user preferences file
        /// </summary>
        private static string PreferencesFilePath => Path.Combine(PreferencesDirectory, "userprefs.json");

        /// <summary>
        /// Loads user preferences from disk
        /// </summary>
        public static UserPreferences Load()
        {
            // A missing, unreadable or malformed file, or a file containing JSON null, all yield a
            // fresh default instance.
            try
            {
                if (File.Exists(PreferencesFilePath))
                {
                    string json = File.ReadAllText(PreferencesFilePath);
                    // Properties missing from the file keep their initialisers, so they come back
                    // as empty strings rather than null.
                    var prefs = JsonSerializer.Deserialize<UserPreferences>(json);
                    if (prefs != null)
                    {
                        return prefs;
                    }
                }
            }
            catch
            {
                // If there's an error loading preferences, just use defaults
            }

            return new UserPreferences();
        }

        /// <summary>
        /// Saves user preferences to disk
        /// </summary>
        public void Save()
        {
            // Errors from creating the folder or writing the file are swallowed. Callers cannot
            // tell whether the save succeeded.
            try
            {
                // Ensure directory exists
                Directory.CreateDirectory(PreferencesDirectory);

                // Serialize and save
                string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                // Overwrites the whole file each time.
                File.WriteAllText(PreferencesFilePath, json);
            }
            catch
            {
                // Silently fail if we can't save preferences
            }
        }
    }
}
