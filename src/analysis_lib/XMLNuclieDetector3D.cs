/*
 * Holds the results of a 3D nucleus detection run as XML-serializable public fields: a recording
 * header with image size, scale and timing, then a list of frames, each with detected cells and
 * their fragments plus fragments not assigned to any cell. Save and Load pass the object to the
 * generic XMLSerializer.
 */
using OpenCvSharp;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace vellefen
{
    /// <summary>
    /// Names the XmlSerializer root element NuclieDetector3DTrackingFile with no namespace. Unlike
    /// XMLChemotaxisTrackingFile, this class defines no equality operators, so == compares
    /// references.
    /// </summary>
    [XmlRoot("NuclieDetector3DTrackingFile", Namespace = "", IsNullable = false)]
    public class XMLNuclieDetector3D : XMLTrackingFile
    {
        public XMLRecording Recording = new XMLRecording();

        public class Fragment
        {
            public float X;
            public float Y;
            public bool IsMostPopular;
        }

        public class Cell
        {
            public bool IsLiving;
            public float X;
            public float Y;
            public float Radius;
            public List<Fragment> Fragments = new List<Fragment>();
        }
        public class Frame
        {
            public int FrameIndex;
            public int AveNumberLivingCellsInZStack;
            public int AveNumberDeadCellsInZStack;
            public List<Cell> Cells = new List<Cell>();
            public List<Fragment> FreeFragments = new List<Fragment>();
            public bool IsCompositeFrame;
        }

        public class XMLRecording
        {
            public int ImageResolutionW;
            public int ImageResolutionH;
            public float MicronsPerPixel;
            public float SecondsBetweenFrames;
            public int TotalFrames;
            public string RecordingFilePath = string.Empty;
            public List<Frame> Frames = new List<Frame>();
        }

        public override void Save(string Path)
        {
            XMLSerializer<XMLNuclieDetector3D>.Save(this, Path);
        }

        public static XMLNuclieDetector3D Load(string Path)
        {
            return XMLSerializer<XMLNuclieDetector3D>.Load(Path);
        }
    }
}
