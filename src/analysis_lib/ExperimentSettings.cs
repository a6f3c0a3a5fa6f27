/*
 * Holds one experiment's configuration and round-trips it through System.Text.Json, as a string or
 * a file. ConvertAnalyzerOutputToWellSettings builds one WellSettings per ImageAnalyzerSettings
 * entry and appends it without clearing WellSettings first, so calling it twice lists each well
 * twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace vellefen
{
    public class ExperimentSettings
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public List<ImageAnalyzerSettings> ImageAnalyzerSettings { get; set; } = new List<ImageAnalyzerSettings>();

        // Per-well sections built from the image analyzer settings
        public List<WellSettings> WellSettings { get; set; } = new List<WellSettings>();

        public string ReportFolder { get; set; } = string.Empty;
        public AssayType AssayType { get; set; }
        public double MicronsPerPixel { get; set; }
        public double SecondsPerFrame { get; set; }
        public ReservoirLocation ChemoattractantLocation { get; set; }
        /// <summary>
        /// These initializers also act as defaults when the JSON lacks these properties, because
        /// System.Text.Json only assigns the properties it finds.
        /// </summary>
        public double MovementThreshold { get; set; } = 2.0;
        public double EvaluationIntervalSeconds { get; set; } = 60.0;
        public double MinTrackDurationSeconds { get; set; }

        /// <summary>
        /// Fields are mapped one by one: WellID becomes a string Id, AnalysisVersion goes into
        /// Description, and null strings become empty.
        /// </summary>
        public void ConvertAnalyzerOutputToWellSettings()
        {
            foreach (ImageAnalyzerSettings iad in ImageAnalyzerSettings)
            {
                WellSettings ws = new WellSettings()
                {
                    Id = iad.WellID.ToString(),
                    Name = iad.WellName ?? string.Empty,
                    Description = iad.AnalysisVersion ?? string.Empty,
                    InputImageFolder = iad.InputImageFolder ?? string.Empty,
                    OutputImageAnalysisFolder = iad.OutputImageAnalysisFolder ?? string.Empty,
                    OutputXmlPath = iad.OutputXmlPath ?? string.Empty,
                    InputImages = iad.InputImagePaths,
                    OutputImages = iad.OutputImagesMeta
                };
                WellSettings.Add(ws);
            }
        }

        #region Serialization Methods

        public string ToJson()
        {
            return JsonSerializer.Serialize<ExperimentSettings>(this);
        }

        public static ExperimentSettings FromJson(string json)
        {
            // A JSON literal null yields a new default instance; malformed JSON throws
            // JsonException.
            return JsonSerializer.Deserialize<ExperimentSettings>(json) ?? new ExperimentSettings();
        }

        public void Save(string filePath)
        {
            try
            {
                string json = ToJson();
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                // Any failure here, including a serialization error, becomes an
                // InvalidOperationException that carries the path and keeps the original as its
                // inner exception.
                throw new InvalidOperationException($"Failed to save ExperimentSettings to {filePath}: {ex.Message}", ex);
            }
        }

        public static ExperimentSettings Load(string filePath)
        {
            // The file is checked first so a missing file gives a clear message; read errors after
            // this point, and JSON errors from FromJson, propagate unwrapped.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"ExperimentSettings file not found: {filePath}");
            }

            string json = File.ReadAllText(filePath);
            return FromJson(json);
        }

        #endregion
    }
}
