/*
 * Describes, as public fields ready for XML serialization, the output of a chemotaxis
 * cell-tracking run: per-cell tracks with per-frame positions and boundary offsets (CellTracks →
 * Cell → CellFrame), per-frame grid statistics of pixel change (ChemotaxisRecording →
 * ChemotaxisFrameData → GridElement), a per-frame fluorescence-area list and an optional region of
 * interest. Save and Load hand the whole object to the generic XMLSerializer. Each level overrides
 * == to compare its own fields and then walk its child lists in index order, calling the child
 * type's == on each element. Each level has its own static EnableValidationChecking flag, and on
 * the cell-track branch a parent copies its flag onto the child type before walking children. When
 * a flag is true, the first mismatch throws an Exception instead of returning false.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using static vellefen.XMLNuclieDetector3D;


namespace vellefen
{
    /// <summary>
    /// usage:
    /// XMLChemotaxisTrackingFile recording = new XMLChemotaxisTrackingFile();
    /// recording.cellTracks.Version = "2.0";
    /// etc.
    /// recording.Save("C:\\XMLFile.xml");
    /// XMLChemotaxisTrackingFile.Load("C:\\XMLFile.xml");
    /// </summary>
    [XmlRoot("ChemotaxisTrackingFile", Namespace = "", IsNullable = false)]
    // NOTE: if the property name doesn't match the xml element the default xml element will be property name
    //       ex. tempString appears as <tempString> xml element.  to change it add [XmlElement(ElementName = "TemperatureString")]

    public class XMLChemotaxisTrackingFile : XMLTrackingFile
    {
        /// <summary>
        /// Static, so it is shared by every instance. == reads it to decide whether a difference
        /// throws or returns false. Before comparing children it copies its value onto
        /// CellTracks.EnableValidationChecking, which stays set after the comparison ends.
        /// </summary>
        public static bool EnableValidationChecking;
        /// <summary>
        /// Root of the per-cell track tree, compared by == through CellTracks' own operator.
        /// </summary>
        public CellTracks cellTracks = new CellTracks();
        /// <summary>
        /// Per-frame grid statistics. == compares it with ChemotaxisRecording's operator, which
        /// reads ChemotaxisRecording.EnableValidationChecking as it stands, because this class
        /// copies its flag only onto CellTracks.
        /// </summary>
        public ChemotaxisRecording ChemoRecording = new ChemotaxisRecording();
        /// <summary>
        /// A plain list of doubles that nothing in this class fills or reads; it travels with the
        /// file through Save and Load.
        /// </summary>
        public List<double> totalfluorescenceAreaPerFrameUm = new List<double>();


        /// <summary>
        /// Optionally specify a region of interest that was specified by the user. 
        /// If this property gets set by the user, then it can be used to clip the 
        /// cell tracking to a subregion of the original frame
        /// </summary>
        public class UserSpecifiedRegionOfInterestData
        {
            /// <summary>
            /// Plain integer bounds. Nothing in this file checks that a start is below its end or
            /// that the bounds lie within the image, and the UserSpecifiedRegionOfInterest field
            /// stays null unless someone assigns it.
            /// </summary>
            public int xStart;
            public int xEnd;
            public int yStart;
            public int yEnd;
        }
        /// <summary>
        /// Optionally specify a region of interest that was specified by the user. 
        /// If this property gets set by the user, then it can be used to clip the 
        /// cell tracking to a subregion of the original frame
        /// </summary>
        public UserSpecifiedRegionOfInterestData UserSpecifiedRegionOfInterest;

        /// <summary>
        /// Grid statistics for every processed frame plus one accumulated maximum. The frame list
        /// starts empty, so two freshly constructed instances compare equal.
        /// </summary>
        public class ChemotaxisRecording
        {
            public List<ChemotaxisFrameData> ChemotaxisFrames = new List<ChemotaxisFrameData>();
            public int maxNumberPixelsChangedInGridElementAccumulated;

            public static bool EnableValidationChecking;
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
            /// <summary>
            /// Returns false for a null or non-ChemotaxisRecording argument and otherwise defers to
            /// ==, so with validation checking on, Equals can throw rather than return false.
            /// </summary>
            public override bool Equals(object obj)
            {
                var item = obj as ChemotaxisRecording;
                if (item == null)
                    return false;
                return this == item;
            }
            public static bool operator !=(ChemotaxisRecording current, ChemotaxisRecording other)
            {
                return !(current == other);
            }
            /// <summary>
            /// Checks in order: null handling, the accumulated maximum, the frame count, then each
            /// frame pair by index; the first difference ends the walk. Frames holding the same
            /// data in a different order count as unequal.
            /// </summary>
            public static bool operator ==(ChemotaxisRecording current, ChemotaxisRecording other)
            {
                // Created on every call, whether or not it is thrown; each mismatch branch throws
                // this same instance when the flag is on.
                Exception objectsNotEqual = new Exception("objects not equal");

                NullObjectCompare.NULL_OBJECT_COMPARE nullCompareResult;
                // An EQUAL result ends with true, and NOT_EQUAL ends with false or a throw. Any
                // other result falls through to the field checks below, which read fields of both
                // operands.
                nullCompareResult = NullObjectCompare.AreNullObjectsEqual(current, other);
                if (nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.EQUAL) { return true; }
                else if (nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.NOT_EQUAL)
                {
                    if (EnableValidationChecking) { throw objectsNotEqual; }
                    return false;
                }


                if (current.maxNumberPixelsChangedInGridElementAccumulated != other.maxNumberPixelsChangedInGridElementAccumulated) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }



                if (current.ChemotaxisFrames.Count() != other.ChemotaxisFrames.Count()) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                // Copies this class's flag onto ChemotaxisFrameData, a static also read by
                // GridElement, so the setting reaches every grid-element comparison too and
                // remains after this method returns.
                XMLChemotaxisTrackingFile.ChemotaxisFrameData.EnableValidationChecking = EnableValidationChecking;
                for (int f = 0; f < current.ChemotaxisFrames.Count(); f++)
                {
                    // Uses ChemotaxisFrameData's overloaded != rather than reference comparison,
                    // so two separately loaded frames with identical contents match.
                    if (current.ChemotaxisFrames[f] != other.ChemotaxisFrames[f])
                    {
                        if (EnableValidationChecking) { throw objectsNotEqual; }
                        return false;
                    }
                }


                return true;
            }
        }

        /// <summary>
        /// One frame's grid analysis: grid dimensions, border values, a scale factor, a list of
        /// fixed rectangles, and the grid elements with their pixel counts.
        /// </summary>
        public class ChemotaxisFrameData
        {
            public int numRows;
            public int numCols;
            public int aveTopBorderUseful;
            public int aveBottomBorderUseful;
            public int leftBorderUseful;
            public int rightBorderUseful;
            /// <summary>
            /// A float compared with exact != in ==, so any difference, however small, makes two
            /// frames unequal.
            /// </summary>
            public float scaledDownFactor;

            /// <summary>
            /// System.Drawing.Rectangle is a struct, so == compares X, Y, Width and Height by
            /// value, element by element in list order.
            /// </summary>
            public List<System.Drawing.Rectangle> fixedPositions = new List<System.Drawing.Rectangle>();

            public bool barrierIsVertical;
            public int frameIndex;

            /// <summary>
            /// Compared element by element through GridElement's ==, so two grids with the same
            /// elements in a different order are unequal.
            /// </summary>
            public List<GridElement> grid = new List<GridElement>();
            /// <summary>
            /// this is a struct to simulate a named tuple
            /// </summary>
            public class GridElement
            {
                /// <summary>
                /// Compared by value as a System.Drawing.Rectangle. Together with the three counts
                /// below, it makes up the full set of fields GridElement's == checks.
                /// </summary>
                public System.Drawing.Rectangle rect;
                public int numHotPixels;    // this is the number of pixels in this grid element that are inside the Useful Area. Used for average pixel on/off

                public int numPixelsChangedAccumulated;  // this is the number of pixels in this grid element that changed on/off INCLUDING noise (accumulated, not per frame).
                public int estimatedNumberOfCells;    // this is the max number of cells that fit in this grid element based off of the average cell's convex hull area
                public override int GetHashCode()
                {
                    return base.GetHashCode();
                }
                public override bool Equals(object obj)
                {
                    var item = obj as GridElement;
                    if (item == null)
                        return false;
                    return this == item;
                }
                public static bool operator !=(GridElement current, GridElement other)
                {
                    return !(current == other);
                }
                public static bool operator ==(GridElement current, GridElement other)
                {
                    Exception objectsNotEqual = new Exception("objects not equal");

                    NullObjectCompare.NULL_OBJECT_COMPARE nullCompareResult;
                    nullCompareResult = NullObjectCompare.AreNullObjectsEqual(current, other);
                    if (nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.EQUAL) { return true; }
                    else if (nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.NOT_EQUAL)
                    {
                        // GridElement has no flag of its own. Both the explicit
                        // ChemotaxisFrameData.EnableValidationChecking here and the unqualified
                        // EnableValidationChecking in the checks below name the enclosing class's
                        // static field.
                        if (ChemotaxisFrameData.EnableValidationChecking) { throw objectsNotEqual; }
                        return false;
                    }

                    if (current.rect != other.rect) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }


                    if (current.numHotPixels != other.numHotPixels) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                    if (current.numPixelsChangedAccumulated != other.numPixelsChangedAccumulated) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                    if (current.estimatedNumberOfCells != other.estimatedNumberOfCells) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }

                    return true;
                }
            }


            /// <summary>
            /// Shared by ChemotaxisFrameData and its nested GridElement. ChemotaxisRecording's ==
            /// overwrites it with its own flag before walking frames.
            /// </summary>
            public static bool EnableValidationChecking;
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
            public override bool Equals(object obj)
            {
                var item = obj as ChemotaxisFrameData;
                if (item == null)
                    return false;
                return this == item;
            }
            public static bool operator !=(ChemotaxisFrameData current, ChemotaxisFrameData other)
            {
                return !(current == other);
            }
            /// <summary>
            /// Checks the nine scalar fields first, then fixedPositions and grid by count and
            /// index, returning at the first difference. For example, frames that match in
            /// everything except grid[3].numHotPixels fail at the fourth pass of the grid loop.
            /// </summary>
            public static bool operator ==(ChemotaxisFrameData current, ChemotaxisFrameData other)
            {
                Exception objectsNotEqual = new Exception("objects not equal");

                NullObjectCompare.NULL_OBJECT_COMPARE nullCompareResult;
                nullCompareResult = NullObjectCompare.AreNullObjectsEqual(current, other);
                if (nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.EQUAL) { return true; }
                else if (nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.NOT_EQUAL)
                {
                    if (EnableValidationChecking) { throw objectsNotEqual; }
                    return false;
                }
                if (current.numCols != other.numCols) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.numRows != other.numRows) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.aveBottomBorderUseful != other.aveBottomBorderUseful) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.aveTopBorderUseful != other.aveTopBorderUseful) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.leftBorderUseful != other.leftBorderUseful) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.rightBorderUseful != other.rightBorderUseful) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.scaledDownFactor != other.scaledDownFactor) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.barrierIsVertical != other.barrierIsVertical) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.frameIndex != other.frameIndex) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }





                // Checking the count first keeps the index loop below within range of
                // other.fixedPositions.
                if (current.fixedPositions.Count() != other.fixedPositions.Count()) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }

                for (int f = 0; f < current.fixedPositions.Count(); f++)
                {

                    if (current.fixedPositions[f] != other.fixedPositions[f])
                    {
                        if (EnableValidationChecking) { throw objectsNotEqual; }
                        return false;
                    }
                }


                // The same count guard keeps grid indexing within range of other.grid.
                if (current.grid.Count() != other.grid.Count()) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }

                for (int f = 0; f < current.grid.Count(); f++)
                {

                    if (current.grid[f] != other.grid[f])
                    {
                        if (EnableValidationChecking) { throw objectsNotEqual; }
                        return false;
                    }
                }

                return true;
            }
        }



        /// <summary>
        /// One tracked cell's state in one frame: frame index, 3D position, a dead flag, a float
        /// percentage, and the boundary stored as two parallel byte arrays of offsets.
        /// </summary>
        public class CellFrame
        {
            public int FrameIndex;
            public Point3D Position;
            public bool isDead;
            public int TotalBoundaryPoints;
            /// <summary>
            /// Stored as bytes, so each offset is an unsigned value from 0 to 255. Nothing here
            /// ties the array lengths to TotalBoundaryPoints.
            /// </summary>
            public byte[] BoundaryOffsetX;
            public byte[] BoundaryOffsetY;
            public static bool EnableValidationChecking;
            /// <summary>
            /// Not among the fields == checks, so frames that differ only here compare equal.
            /// </summary>
            public float percentFluoresced;

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
            public override bool Equals(object obj)
            {
                var item = obj as CellFrame;
                if (item == null)
                    return false;
                return this == item;
            }
            public static bool operator !=(CellFrame current, CellFrame other)
            {
                return !(current == other);
            }
            /// <summary>
            /// Compares FrameIndex, isDead, Position (using Point3D's own !=) and
            /// TotalBoundaryPoints, then the two offset arrays byte by byte.
            /// </summary>
            public static bool operator ==(CellFrame current, CellFrame other)
            {
                Exception objectsNotEqual = new Exception("objects not equal");

                NullObjectCompare.NULL_OBJECT_COMPARE nullCompareResult;
                nullCompareResult = NullObjectCompare.AreNullObjectsEqual(current, other);
                if (nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.EQUAL) { return true; }
                else if (nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.NOT_EQUAL)
                {
                    if (EnableValidationChecking) { throw objectsNotEqual; }
                    return false;
                }

                if (current.FrameIndex != other.FrameIndex) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.isDead != other.isDead) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.Position != other.Position) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.TotalBoundaryPoints != other.TotalBoundaryPoints) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }

                // When either array is null, a reference comparison decides: two nulls count as a
                // match and move on to Y, while one null is a mismatch. An empty array and a null
                // array are therefore unequal.
                if (current.BoundaryOffsetX == null || other.BoundaryOffsetX == null)
                {
                    if (current.BoundaryOffsetX != other.BoundaryOffsetX)
                    {
                        if (EnableValidationChecking) { throw objectsNotEqual; }
                        return false;
                    }
                }
                else
                {
                    // Checking the length before the byte loop keeps indexing of
                    // other.BoundaryOffsetX within range; for example, [1,2] against [1,2,3] fails
                    // here.
                    if (current.BoundaryOffsetX.Length != other.BoundaryOffsetX.Length)
                    {
                        if (EnableValidationChecking) { throw objectsNotEqual; }
                        return false;
                    }
                    for (int f = 0; f < current.BoundaryOffsetX.Length; f++)
                    {
                        if (current.BoundaryOffsetX[f] != other.BoundaryOffsetX[f])
                        {
                            if (EnableValidationChecking) { throw objectsNotEqual; }
                            return false;
                        }
                    }
                }


                // Same null and length rules as the X offsets above.
                if (current.BoundaryOffsetY == null || other.BoundaryOffsetY == null)
                {
                    if (current.BoundaryOffsetY != other.BoundaryOffsetY)
                    {
                        if (EnableValidationChecking) { throw objectsNotEqual; }
                        return false;
                    }
                }
                else
                {
                    if (current.BoundaryOffsetY.Length != other.BoundaryOffsetY.Length)
                    {
                        if (EnableValidationChecking) { throw objectsNotEqual; }
                        return false;
                    }
                    for (int f = 0; f < current.BoundaryOffsetY.Length; f++)
                    {
                        if (current.BoundaryOffsetY[f] != other.BoundaryOffsetY[f])
                        {
                            if (EnableValidationChecking) { throw objectsNotEqual; }
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Inside this class the name Cell means this nested type, not XMLNuclieDetector3D.Cell
        /// brought in by the using static directive, because members of the enclosing class are
        /// found before names from using directives.
        /// </summary>
        public class Cell
        {
            public static bool EnableValidationChecking;
            public string cellType = "UNDEFINED";   // this element is optional and leaving it out means the value will be "UNDEFINED"
            public int CellID;
            public int StartFrame;
            public int TotalFrames;
            /// <summary>
            /// May be null; == treats two null arrays as equal and one null array as a mismatch.
            /// </summary>
            public CellFrame[] Frames;
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
            public override bool Equals(object obj)
            {
                var item = obj as Cell;
                if (item == null)
                    return false;
                return this == item;
            }
            public static bool operator !=(Cell current, Cell other)
            {
                return !(current == other);
            }
            /// <summary>
            /// Compares cellType as a string value, then the ID, start frame and frame total, then
            /// the Frames arrays.
            /// </summary>
            public static bool operator ==(Cell current, Cell other)
            {
                Exception objectsNotEqual = new Exception("objects not equal");

                NullObjectCompare.NULL_OBJECT_COMPARE nullCompareResult;
                nullCompareResult = NullObjectCompare.AreNullObjectsEqual(current, other);
                if (nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.EQUAL) { return true; }
                else if (nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.NOT_EQUAL)
                {
                    if (EnableValidationChecking) { throw objectsNotEqual; }
                    return false;
                }

                if (current.cellType != other.cellType) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.CellID != other.CellID) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.StartFrame != other.StartFrame) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.TotalFrames != other.TotalFrames) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }

                // Frames is the last check, so returning true here when both are null is the final
                // answer; with only one null, the cells differ.
                if (current.Frames == null || other.Frames == null)
                {
                    if (current.Frames != other.Frames) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                    return true;
                }
                // Count() here is the LINQ extension on the array and equals its Length.
                if (current.Frames.Count() != other.Frames.Count()) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                // Copies the flag onto CellFrame so nested comparisons throw or return false the
                // same way as this level; the static keeps the value afterwards.
                CellFrame.EnableValidationChecking = EnableValidationChecking;
                for (int f = 0; f < current.Frames.Count(); f++)
                {
                    if (current.Frames[f] != other.Frames[f])
                    {
                        if (EnableValidationChecking) { throw objectsNotEqual; }
                        return false;
                    }
                }



                return true;
            }
        }

        /// <summary>
        /// Header of a tracking run (version, source path, image size, scale, frame timing, totals)
        /// plus the per-cell array.
        /// </summary>
        public class CellTracks
        {
            public static bool EnableValidationChecking;
            public string Version;
            public string RecordingFilePath;
            public int ImageResolutionW;
            public int ImageResolutionH;
            public float MicronsPerPixel;
            public float SecondsBetweenFrames;
            public int TotalFrames;
            public int TotalCells;
            /// <summary>
            /// TotalCells is stored and compared on its own; nothing here checks it against
            /// Cells.Length.
            /// </summary>
            public Cell[] Cells;

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
            public override bool Equals(object obj)
            {
                var item = obj as CellTracks;
                if (item == null)
                    return false;
                return this == item;
            }
            public static bool operator !=(CellTracks current, CellTracks other)
            {
                return !(current == other);
            }
            /// <summary>
            /// RecordingFilePath is not among the fields checked, so the same tracks recorded from
            /// different paths still compare equal.
            /// </summary>
            public static bool operator ==(CellTracks current, CellTracks other)
            {
                Exception objectsNotEqual = new Exception("object not equal");

                NullObjectCompare.NULL_OBJECT_COMPARE nullCompareResult;
                nullCompareResult = NullObjectCompare.AreNullObjectsEqual(current, other);
                if (nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.EQUAL) { return true; }
                else if (nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.NOT_EQUAL)
                {
                    if (EnableValidationChecking) { throw objectsNotEqual; }
                    return false;
                }

                if (current.Version != other.Version) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.ImageResolutionH != other.ImageResolutionH) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.ImageResolutionW != other.ImageResolutionW) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.MicronsPerPixel != other.MicronsPerPixel) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.SecondsBetweenFrames != other.SecondsBetweenFrames) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.TotalFrames != other.TotalFrames) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                if (current.TotalCells != other.TotalCells) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }


                // Cells is the last check: two nulls mean equal, one null means unequal.
                if (current.Cells == null || other.Cells == null)
                {
                    if (current.Cells != other.Cells) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                    return true;
                }
                if (current.Cells.Count() != other.Cells.Count()) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }
                // Hands the flag down to Cell, which passes it on to CellFrame.
                Cell.EnableValidationChecking = EnableValidationChecking;
                for (int f = 0; f < current.Cells.Count(); f++)
                {
                    if (current.Cells[f] != other.Cells[f])
                    {
                        if (EnableValidationChecking) { throw objectsNotEqual; }
                        return false;
                    }
                }

                return true;
            }
        }


        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// Returns false for null or another type and otherwise defers to ==; with
        /// EnableValidationChecking on, a mismatch throws from here too.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = obj as XMLChemotaxisTrackingFile;
            if (item == null)
                return false;
            return this == item;
        }
        public static bool operator !=(XMLChemotaxisTrackingFile current, XMLChemotaxisTrackingFile other)
        {
            return !(current == other);
        }
        /// <summary>
        /// Compares only cellTracks and ChemoRecording; totalfluorescenceAreaPerFrameUm and
        /// UserSpecifiedRegionOfInterest take no part in equality.
        /// </summary>
        public static bool operator ==(XMLChemotaxisTrackingFile current, XMLChemotaxisTrackingFile other)
        {
            Exception objectsNotEqual = new Exception("objects not equal");

            NullObjectCompare.NULL_OBJECT_COMPARE nullCompareResult;
            nullCompareResult = NullObjectCompare.AreNullObjectsEqual(current, other);
            if (nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.EQUAL) { return true; }
            else if (nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.NOT_EQUAL)
            {
                if (EnableValidationChecking) { throw objectsNotEqual; }
                return false;
            }

            // Only CellTracks receives this flag; ChemotaxisRecording keeps whatever its own
            // static flag was set to elsewhere.
            CellTracks.EnableValidationChecking = EnableValidationChecking;
            if (current.cellTracks != other.cellTracks) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }

            if (current.ChemoRecording != other.ChemoRecording) { if (EnableValidationChecking) { throw objectsNotEqual; } return false; }


            return true;
        }


        /// <summary>
        /// construct a blank XML object
        /// </summary>
        public XMLChemotaxisTrackingFile()
        {

        }


        public void SetDefaults()
        {

        }

        /// <summary>
        /// Overrides XMLTrackingFile's Save and passes this whole object, nested data included, to
        /// XMLSerializer for the given path.
        /// </summary>
        public override void Save(string Path)
        {
            XMLSerializer<XMLChemotaxisTrackingFile>.Save(this, Path);
        }

        /// <summary>
        /// Static, so it is called on the type. It returns the object XMLSerializer reads from the
        /// path and does not fill an existing instance.
        /// </summary>
        public static XMLChemotaxisTrackingFile Load(string Path)
        {
            return XMLSerializer<XMLChemotaxisTrackingFile>.Load(Path);
        }
    }
}
