/*
 * Holds one well's name, description, id, input and output folders and file lists, output XML
 * path, condition and scenes as settable properties.
 */
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Reflection.PortableExecutable;
using System.Xml.Serialization;
using System.Data.SqlTypes;
using System.Collections.Generic;

namespace vellefen
{
    public class WellSettings
    {
        /// <summary>
        /// Every string starts empty and every list starts as a new empty list, so a freshly
        /// constructed instance has no null members.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string InputImageFolder { get; set; } = string.Empty;
        public string OutputImageAnalysisFolder { get; set; } = string.Empty;
        public List<AnalysisFileSpec> InputImages { get; set; } = new List<AnalysisFileSpec>();
        public List<AnalysisFileSpec> OutputImages { get; set; } = new List<AnalysisFileSpec>();

        public string OutputXmlPath { get; set; } = string.Empty;
        public string Condition { get; set; } = string.Empty;
        public List<SceneSettings> Scenes { get; set; } = new List<SceneSettings>();

    }
}
