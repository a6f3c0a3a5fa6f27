/*
 * TrackRecording holds the metadata of one recorded scene, and each subclass overrides OpenXMLDoc
 * to load its own XML tracking format into Data. The base OpenXMLDoc only records the path. Every
 * override shown calls it first, then catches exceptions thrown by the loader and logs them to the
 * console, which leaves Data as it was. IsValid reports whether a document was loaded, except for
 * copies made by a copy constructor, which count as valid without data. SceneSettings pairs one
 * recording with loosely typed report data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace vellefen
{
    public class SceneSettings
    {
        public SceneSettings() { }
        /// <summary>
        /// With no initializer, Recording is null until a caller assigns one.
        /// </summary>
        public TrackRecording Recording { get; set; }

        public Object ReportData { get; set; } = null;
    }
    #region TrackRecording

    public class TrackRecording
    {
        public double PixelResolutionPixeslPerMicron;
        public double SecondsBetweenFrames;
        public string WellName;
        public string WellId;
        public string SceneId;
        public string Treatment;
        public string FilePath;
        public List<string> CombinedWells;

        private string ErrorRoll = "";

        /// <summary>
        /// The setter appends instead of replacing: Errors = "a" followed by Errors = "b" reads
        /// back as "a", newline, "b", newline, and the property cannot clear the text.
        /// </summary>
        public string Errors
        {
            get { return ErrorRoll; }
            set { ErrorRoll += value + Environment.NewLine; }
        }
        public XMLTrackingFile? Data;
        private bool IntentionallyEmptyData = false;

        public TrackRecording() { }
        /// <summary>
        /// Copies only calibration and treatment; names, IDs, path and Data are left unset, and the
        /// flag makes IsValid return true regardless.
        /// </summary>
        public TrackRecording(TrackRecording rhs)
        {
            PixelResolutionPixeslPerMicron = rhs.PixelResolutionPixeslPerMicron;
            SecondsBetweenFrames = rhs.SecondsBetweenFrames;
            Treatment = rhs.Treatment;
            IntentionallyEmptyData = true;
        }

        public virtual bool IsValid()
        {
            if (IntentionallyEmptyData) return true;
            return Data != null;
        }

        public virtual void OpenXMLDoc(string path)
        {
            FilePath = path;
        }
    }

    #endregion

    public class CytotoxicityTrackRecording : ChemotaxisTrackRecording
    {
        public List<ChemotaxisTrackRecording.TrackCell> makeMovieOnThisCell = new List<ChemotaxisTrackRecording.TrackCell>();

        /// <summary>
        /// Parses the file with the chemotaxis XML loader; on failure only a console line is
        /// written and Errors is left untouched.
        /// </summary>
        public override void OpenXMLDoc(string path)
        {
            base.OpenXMLDoc(path);
            try
            {
                Data = XMLChemotaxisTrackingFile.Load(path);
            }
            catch (Exception)
            {
                Console.WriteLine("XML parse exception for {0}", path);
            }
        }

        /// <summary>
        /// The copy goes through the chemotaxis base chain; makeMovieOnThisCell is not copied and
        /// starts as a new empty list.
        /// </summary>
        public CytotoxicityTrackRecording(CytotoxicityTrackRecording rhs) : base(rhs) { }
        public CytotoxicityTrackRecording() { }
    }

    public class NuclieDetectorTrackRecording : TrackRecording
    {
        public class CellDistanceHistogram
        {
            public int[]? Histogram;
            /// <summary>
            /// MinValue is the most negative double, not the smallest positive one, so the two
            /// fields start at opposite extremes.
            /// </summary>
            public double MinCellDistance = Double.MaxValue;
            public double MaxCellDistance = Double.MinValue;
            public string? Name; // could either be the name of a treatment or "all" or the name of the well
        }
        public CellDistanceHistogram cellDistance = new CellDistanceHistogram();

        public ExpDescriptionParser.Spheroid? Spheroid;

        public override void OpenXMLDoc(string path)
        {
            base.OpenXMLDoc(path);
            try
            {
                Data = XMLNuclieDetector3D.Load(path);
            }
            catch (Exception)
            {
                Console.WriteLine("XML parse exception for {0}", path);
            }
        }
    }

    public class AngiogenesisTrackRecording : TrackRecording
    {
        public override void OpenXMLDoc(string path)
        {
            base.OpenXMLDoc(path);
            try
            {
                Data = XMLAngiogenesisTrackingFile.Load(path);
                // Any result that is not an angiogenesis file, including null, appends to Errors
                // instead of logging the frame count.
                if (Data is XMLAngiogenesisTrackingFile angiogenesisFile)
                {
                    // get full path
                    string fullPath = Path.GetFullPath(path);
                    Console.WriteLine("Loaded Angiogenesis data from {0}, Total Frames: {1}", fullPath, angiogenesisFile.Recording.Frames.Count);
                }
                else
                {
                    Errors = "Invalid Angiogenesis XML data.";
                }
            }
            catch (Exception)
            {
                Console.WriteLine("XML parse exception for {0}", path);
            }
        }
    }

    public class WoundHealingTrackRecording : TrackRecording
    {
        public int TotalFrames = 0;
        public FrameInfo[]? Frames = null;
        public class FrameInfo
        {
            public int FrameIndex = 0;
            public double PercentConfluent = 0.0;
            public int CellCount = 0;
            public double MicronsPerPix = 1;
        }
        public WoundHealingTrackRecording() { }
        /// <summary>
        /// TotalFrames and Frames are not copied, so the copy starts with 0 and null.
        /// </summary>
        public WoundHealingTrackRecording(WoundHealingTrackRecording rhs) : base(rhs) { }
        public override void OpenXMLDoc(string path)
        {
            base.OpenXMLDoc(path);
            try
            {
                Data = XMLWoundHealingTrackingFile.Load(path);
                // Both Recording and its Frames array must be present before anything is copied.
                if (Data is XMLWoundHealingTrackingFile woundHealingFile &&
                     woundHealingFile.Recording != null &&
                     woundHealingFile.Recording.Frames != null)
                {
                    // The file's message is appended even when it is empty, which adds a blank
                    // line to Errors.
                    Errors = woundHealingFile.ErrorMessage;
                    // The array is sized by the smaller of the TotalFrames attribute and the
                    // Frames list count, so a file whose list is shorter leaves no empty slots.
                    TotalFrames = Math.Min(woundHealingFile.Recording.TotalFrames, woundHealingFile.Recording.Frames.Length);
                    Frames = new FrameInfo[TotalFrames];
                    for (int i = 0; i < TotalFrames; i++)
                    {
                        XMLWoundHealingTrackingFile.Frame frame = woundHealingFile.Recording.Frames[i];
                        FrameInfo frameInfo = new FrameInfo();
                        // FrameIndex is the array position, not an index read from the XML.
                        frameInfo.FrameIndex = i;
                        frameInfo.MicronsPerPix = frame.micronsPerPix;
                        frameInfo.CellCount = frame.cellCount;
                        Frames[i] = frameInfo;
                    }
                }
                else
                {
                    // Resetting both fields clears frames left from an earlier call on the same
                    // object.
                    Errors = "Invalid or incomplete wound healing XML data.";
                    Frames = null;
                    TotalFrames = 0;
                }
            }
            catch
            {
                // A parse exception keeps TotalFrames and Frames from any earlier call and adds
                // nothing to Errors.
                Console.WriteLine("XML parse exception for {0}", path);
            }
        }
    }
}
