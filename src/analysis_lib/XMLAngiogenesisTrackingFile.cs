/*
 * Defines an XML-serializable document that holds one recording: its image size, a scale value and
 * a list of frames, each carrying cells, migration tracks, loops, branch points and tubes. Save
 * writes the whole object graph to a path with XmlSerializer, and Load reads it back. The nested
 * types supply value-style == operators that the top-level == calls while it walks the frames.
 * Every list is compared by index, so the same items stored in a different order compare unequal.
 * WellName comes from the XMLTrackingFile base class.
 */
using System.IO;
using System.Xml.Serialization;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System;

namespace vellefen;

/// <summary>
/// XmlRoot fixes the root element name with no XML namespace, and IsNullable = false keeps the root
/// from being written as an xsi:nil element.
/// </summary>
[XmlRoot("AngiogenesisTrackingFile", Namespace = "", IsNullable = false)]
public class XMLAngiogenesisTrackingFile : XMLTrackingFile
{
    /// <summary>
    /// Initialized at construction so a new file serializes with an empty recording and the ==
    /// operator can read Recording without a null check.
    /// </summary>
    public AngiogenesisRecording
        Recording = new AngiogenesisRecording ();

    public class AngiogenesisRecording
    {
        public double
            MicronsPerPixel;
        public int
            Width, Height;

        public List<Frame>
            Frames = new List<Frame>();

        /// <summary>
        /// A shape described by an area and an ordered list of outline points.
        /// </summary>
        public class PathTrack
        {
            public double
                Area;

            public List<Point>
                Perimeter = new List<Point>();
        }

        /// <summary>
        /// Adds a center point and an ID to the shape, and defines value equality over all of
        /// these.
        /// </summary>
        public class CellTrack : PathTrack
        {
            public Point
                Center;
            public int
                CellID;

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Delegates to the == operator below, so a null argument or one of another type gives
            /// false.
            /// </summary>
            public override bool Equals(object? o)
            {
                var cmp = o as CellTrack;
                if ((cmp is not null) && (this == cmp))
                    return true;
                else
                    return false;
            }

            public static bool operator != (CellTrack? current, CellTrack? other)
            {
                return !(current == other);
            }

            /// <summary>
            /// Two nulls are equal and one null is unequal. After that the center, ID and area must
            /// match exactly (Area uses exact double comparison), then the perimeters must match
            /// point by point in order. For example, perimeters (0,0),(1,0) and (1,0),(0,0) compare
            /// unequal even though they hold the same points.
            /// </summary>
            public static bool operator == (CellTrack? current, CellTrack? other)
            {
                if (current is null)
                    return (other is null);

                if (other is null)
                    return (current is null);

                if (current.Center != other.Center)
                    return false;

                if (current.CellID != other.CellID)
                    return false;

                if (current.Area != other.Area)
                    return false;

                int count = current.Perimeter.Count();

                if (count != other.Perimeter.Count())
                    return false;

                for(int i=0; i<count; i++)
                {
                    if (current.Perimeter[i] != other.Perimeter[i])
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Named list subclasses give each frame collection its own type for serialization and,
        /// where needed, its own equality operators.
        /// </summary>
        public class CellProliferation : List<CellTrack>
        {}

        public class Track : List<PathTrack>
        {}

        public class Migrant
        {
            public string
                Id = "";

            public CellTrack
                Track = new CellTrack();

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            public override bool Equals(object? o)
            {
                var cmp = o as Migrant;
                if ((cmp is not null) && (this == cmp))
                    return true;
                else
                    return false;
            }

            public static bool operator != (Migrant? current, Migrant? other)
            {
                return !(current == other);
            }

            /// <summary>
            /// Id is compared with string equality, which is ordinal and case-sensitive, and Track
            /// goes through the CellTrack == operator above.
            /// </summary>
            public static bool operator == (Migrant? current, Migrant? other)
            {
                if (current is null)
                    return (other is null);

                if (other is null)
                    return (current is null);

                if (current.Id != other.Id)
                    return false;

                if (current.Track != other.Track)
                    return false;

                return true;
            }
        }

        public class CellMigration : List<Migrant>
        {
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            public override bool Equals(object? o)
            {
                var cmp = o as CellMigration;
                if ((cmp is not null) && (this == cmp))
                    return true;
                else
                    return false;
            }

            public static bool operator != (CellMigration? current, CellMigration? other)
            {
                return !(current == other);
            }

            /// <summary>
            /// Lists of different lengths are unequal. Otherwise each pair at the same index must
            /// share an Id and have tracks that are equal under the CellTrack operator.
            /// </summary>
            public static bool operator == (CellMigration? current, CellMigration? other)
            {
                if (current is null)
                    return (other is null);

                if (other is null)
                    return (current is null);

                int count = current.Count();

                if (count != other.Count())
                    return false;

                for(int i=0; i<count; i++)
                {
                    var c = current[i];
                    var o = other[i];

                    if (c.Id != o.Id)
                        return false;

                    if (c.Track != o.Track)
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// A Loop has no extra members, so loops are compared with the CellTrack operators.
        /// </summary>
        public class Loop : CellTrack
        {
            /* inherits from CellTrack */
        }

        public class LoopsFormation : List<Loop>
        {}

        /// <summary>
        /// Has no equality operators of its own, so the file-level == compares its ID,
        /// MatchingTubePoint, X and Y one by one.
        /// </summary>
        public class BranchPoint
        {
            public int
                X, Y;

            public int
                ID;

            public Point
                MatchingTubePoint;
        }

        public class BranchPoints : List<BranchPoint>
        {}

        public class Tube
        {
            /// <summary>
            /// Points is created here so a new or deserialized tube always has a list to count and
            /// index.
            /// </summary>
            public Tube() { Points = new List<Point>(); }
            
            public List<Point>
                Points;

            public int
                ID;

            public float
                LengthMicrons;

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object? o)
        {
            var cmp = o as Tube;
            if ((cmp is not null) && (this == cmp))
                return true;
            else
                return false;
        }

        public static bool operator != (Tube? current, Tube? other)
        {
            return !(current == other);
        }

        /// <summary>
        /// Compares ID, then LengthMicrons by exact float equality, then the point lists by length
        /// and element by element in order.
        /// </summary>
        public static bool operator == (Tube? current, Tube? other)
        {
            if (current is null)
                return (other is null);

            if (other is null)
                return (current is null);

            if (current.ID != other.ID)
                return false;

            if (current.LengthMicrons != other.LengthMicrons)
                return false;

            var count = current.Points.Count();

            if (count != other.Points.Count())
                return false;

            for(int i=0; i<count; i++)
            {
                if (current.Points[i] != other.Points[i])
                    return false;
            }

            return true;
        }

        }

        public class TubeList : List<Tube>
        {
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            public override bool Equals(object? o)
            {
                var cmp = o as TubeList;
                if ((cmp is not null) && (this == cmp))
                    return true;
                else
                    return false;
            }

            public static bool operator != (TubeList? current, TubeList? other)
            {
                return !(current == other);
            }

            public static bool operator == (TubeList? current, TubeList? other)
            {
                if (current is null)
                    return (other is null);

                if (other is null)
                    return (current is null);

                if ( current.Count() != other.Count() )
                    return false;

                return true;
            }
        }

        public class Frame
        {
            public double
                TotalTubeLengthMicrons;
            public int
                FrameID;

            public double
                AverageVesselThicknessPixels;
            public double
                MinVesselThicknessPixels;
            public double
                MaxVesselThicknessPixels;
            public double
                VesselSurfaceAreaPixels;
            public double
                ImageSurfaceAreaPixels;

            /// <summary>
            /// In BorderInclusive mode a non-empty LoopsBorderInclusive is returned. If that list
            /// is empty or null, the ordinary Loops list is returned, and every other mode returns
            /// Loops directly. Example: with mode BorderInclusive, three ordinary loops and an
            /// empty LoopsBorderInclusive, the result is the three ordinary loops.
            /// </summary>
            public LoopsFormation
                GetLoops(LoopMeasurementMode mode)
            {
                if (mode == LoopMeasurementMode.BorderInclusive)
                {
                    if (LoopsBorderInclusive != null && LoopsBorderInclusive.Count > 0)
                    {
                        return LoopsBorderInclusive;
                    }
                    else if (LoopsBorderInclusive is not null && LoopsBorderInclusive.Count == 0)
                    {
                        var foundLoops = Loops.Count;
                        return Loops;
                    }
                }
                return Loops;
            }

            /// <summary>
            /// The collections start empty so a frame built in code, or one read from XML that
            /// lacks these elements, has lists the == operator can count. Being public fields, they
            /// are serialized; GetLoops is a method and is not.
            /// </summary>
            public CellProliferation
                Cells = new CellProliferation();
            public CellMigration
                Tracks = new CellMigration();
            public LoopsFormation
                Loops = new LoopsFormation();
            public LoopsFormation
                LoopsBorderInclusive = new LoopsFormation();
            public BranchPoints
                Branches = new BranchPoints();
            public TubeList
                Tubes = new TubeList();
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to rebuild the nested recording
        /// when loading.
        /// </summary>
        public AngiogenesisRecording()
        {
        }
    }
    /// <summary>
    /// Also required by XmlSerializer, because Load creates instances of this class through it.
    /// </summary>
    public XMLAngiogenesisTrackingFile()
    {

    }

    /// <summary>
    /// StreamWriter creates the file or overwrites it. The using block disposes the writer, which
    /// flushes the XML to disk before Save returns.
    /// </summary>
    public override void Save(string Path)
    {
        using (StreamWriter file = new StreamWriter(Path))
        {
            var serializer = new XmlSerializer(typeof(XMLAngiogenesisTrackingFile));
            serializer.Serialize(file, this);
        }
    }

    /// <summary>
    /// The reader is disposed when the method returns. If Deserialize does not produce this type,
    /// the as-cast gives null and an InvalidOperationException is thrown instead of returning null.
    /// </summary>
    public static XMLAngiogenesisTrackingFile Load(string Path)
    {
        using (StreamReader file = new StreamReader(Path))
        {
            var serializer = new XmlSerializer(typeof(XMLAngiogenesisTrackingFile));
            return serializer.Deserialize(file) as XMLAngiogenesisTrackingFile  ?? throw new InvalidOperationException("Failed to deserialize XMLAngiogenesisTrackingFile");
        }
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    /// <summary>
    /// Delegates to the == operator, so a null argument or one of a different type gives false.
    /// </summary>
    public override bool Equals(object? o)
    {
        var cmp = o as XMLAngiogenesisTrackingFile;
        if ((cmp != null) && (this == cmp))
                return true;
            else
                return false;
    }

    public static bool operator != (XMLAngiogenesisTrackingFile? tf1, XMLAngiogenesisTrackingFile? tf2)
    {
        return !(tf1 == tf2);
    }

    /// <summary>
    /// The checks run from cheapest to most detailed: WellName, then Height and Width, then the
    /// frame count, then each pair of frames at the same index. The first difference found returns
    /// false.
    /// </summary>
    public static bool operator == (XMLAngiogenesisTrackingFile? tf1, XMLAngiogenesisTrackingFile? tf2)
    {
        if (tf1 is null)
            return (tf2 is null);

        if (tf2 is null)
            return (tf1 is null);

        if (tf1.WellName!= tf2.WellName)
            return false;

        if (tf1.Recording.Height != tf2.Recording.Height)
            return false;

        if (tf1.Recording.Width != tf2.Recording.Width)
            return false;

        var count = tf1.Recording.Frames.Count();
        
        if (count != tf2.Recording.Frames.Count())
            return false;
        
        // Within each frame the order is FrameID, TotalTubeLengthMicrons, branch points, cells,
        // loops, tracks and then tubes.
        for(int idx=0; idx<count; idx++)
        {
            var frame1 = tf1.Recording.Frames[idx];
            var frame2 = tf2.Recording.Frames[idx];

            if (frame1.FrameID != frame2.FrameID)
                return false;

            if (frame1.TotalTubeLengthMicrons != frame2.TotalTubeLengthMicrons)
                return false;

            if (frame1.Branches.Count() != frame2.Branches.Count())
                return false;

            // Branch points have no operator of their own, so their fields are compared directly,
            // index by index.
            for(int branch=0; branch < frame1.Branches.Count(); branch++)
            {
                if (frame1.Branches[branch].ID != frame2.Branches[branch].ID)
                    return false;

                if (frame1.Branches[branch].MatchingTubePoint != frame2.Branches[branch].MatchingTubePoint)
                    return false;

                if (frame1.Branches[branch].X != frame2.Branches[branch].X)
                    return false;

                if (frame1.Branches[branch].Y != frame2.Branches[branch].Y)
                    return false;
                
            }

            if (frame1.Cells.Count() != frame2.Cells.Count())
                return false;

            for(int cidx=0; cidx<frame1.Cells.Count(); cidx++)
            {
                var c1 = frame1.Cells[cidx];
                var c2 = frame2.Cells[cidx];

                // Resolves to the CellTrack == operator defined above, which compares by value.
                if (c1 != c2)
                    return false;
            }

            if (frame1.Loops.Count() != frame2.Loops.Count())
                return false;

            for(int lidx=0; lidx<frame1.Loops.Count(); lidx++)
            {
                var l1 = frame1.Loops[lidx];
                var l2 = frame2.Loops[lidx];

                // Loop declares no operators, so the CellTrack operator is chosen here through
                // Loop's base class.
                if (l1 != l2)
                    return false;
            }

            // Calls the list-level operators on CellMigration and TubeList rather than comparing
            // the items here.
            if (frame1.Tracks != frame2.Tracks)
                return false;

            if (frame1.Tubes != frame2.Tubes)
                return false;
        }

        return true;
    }
}
