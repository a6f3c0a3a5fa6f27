/*
 * Models the XML record of one wound-healing tracking run. An abstract base carries a well name,
 * an error message and a Save contract. The concrete file holds a recording with per-frame gap and
 * coverage measurements, plus well-wide gap-closing speeds. Save and Load pass the whole object to
 * the generic XMLSerializer helper. Equality is layered: the file's == checks its recording and
 * fit points, and the recording's == checks its settings and then each Frame in order. At each
 * level, Equals(object) defers to that level's ==.
 */
using OpenCvSharp;
using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace vellefen
{

    /// <summary>
    /// Base for tracking files: each subclass decides how Save writes itself, and WellName and
    /// ErrorMessage start as empty strings rather than null.
    /// </summary>
    public abstract class XMLTrackingFile
    {
        public string WellName = string.Empty;
        public string ErrorMessage = string.Empty;

        public abstract void Save(string Path);
    }

    /// <summary>
    /// The root element is named WoundHealingTrackingFile and has no XML namespace; IsNullable =
    /// false means a null root is not written as an xsi:nil element.
    /// </summary>
    [XmlRoot("WoundHealingTrackingFile", Namespace = "", IsNullable = false)]
    public class XMLWoundHealingTrackingFile : XMLTrackingFile
    {
        public XMLRecording Recording = new XMLRecording();
        public double aveGapCloseSpeedPerWelluM2PerMin;
        public double aveGapCloseSpeedLinFitPerWelluM2PerMin;
        /// <summary>
        /// Points of the linear fit; == compares them by count and then by position, with exact
        /// float equality on X and Y.
        /// </summary>
        public List<PointF> aveGapCloseSpeedLinFit = new List<PointF>();

        /// <summary>
        /// A public parameterless constructor is what System.Xml.Serialization needs to rebuild
        /// this type when reading it back.
        /// </summary>
        public XMLWoundHealingTrackingFile() { }
        public void SetDefaults()
        {

        }

        /// <summary>
        /// Holds recording-wide settings and the ordered per-frame results; its == checks every
        /// field declared here, including each Frame.
        /// </summary>
        public class XMLRecording
        {
            public string Version = string.Empty;
            public string RecordingFilePath = string.Empty;
            public int ImageResolutionW;
            public int ImageResolutionH;
            public double MicronsPerPixel;
            public double SecondsBetweenFrames;
            public int TotalFrames;
            /// <summary>
            /// Starts as an empty array so that Frames.Count() in == works on a new instance; if
            /// Frames were set to null, that call would throw.
            /// </summary>
            public Frame[] Frames = new Frame[0];
            public string gapAreaChartFileName = string.Empty;
            public string nonGapAreaChartFileName = string.Empty;

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// A null argument or one of another type gives false; otherwise the field-wise ==
            /// below decides.
            /// </summary>
            public override bool Equals(object o)
            {
                XMLRecording? other = o as XMLRecording;

                if (other is not null)
                {
                    if (this == other)
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Defined as the negation of ==, so the two operators always agree.
            /// </summary>
            public static bool operator !=(XMLRecording current, XMLRecording other)
            {
                return !(current == other);
            }

            /// <summary>
            /// Two nulls are equal and a single null is not. After that, fields are checked one by
            /// one, and the first difference returns false. Doubles are compared exactly, so a
            /// MicronsPerPixel of 0.1+0.2 against 0.3 counts as different. A NaN in any double
            /// field makes a recording unequal even to a copy of itself.
            /// </summary>
            public static bool operator ==(XMLRecording current, XMLRecording other)
            {
                if (current is null)
                    return other is null ? true : false;
                else if (other is null)
                    return current is null ? true : false;

                if (current.Version != other.Version)
                    return false;
                else if (current.RecordingFilePath != other.RecordingFilePath)
                    return false;
                else if (current.ImageResolutionW != other.ImageResolutionW)
                    return false;
                else if (current.ImageResolutionH != other.ImageResolutionH)
                    return false;
                else if (current.MicronsPerPixel != other.MicronsPerPixel)
                    return false;
                else if (current.SecondsBetweenFrames != other.SecondsBetweenFrames)
                    return false;
                else if (current.TotalFrames != other.TotalFrames)
                    return false;
                else if (current.gapAreaChartFileName != other.gapAreaChartFileName)
                    return false;
                else if (current.nonGapAreaChartFileName != other.nonGapAreaChartFileName)
                    return false;
                else if (current.Frames.Count() != other.Frames.Count())
                    return false;
                else
                {
                    // Frames are matched by position, so the same frames in a different order make
                    // the recordings unequal.
                    for (int i = 0; i < current.Frames.Count(); i++)
                    {
                        if (current.Frames[i] != other.Frames[i])
                            return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Measurements for one frame: total and covered areas, gap orientation, bounds and size,
        /// gap coverage, chart file names and percentages.
        /// </summary>
        public class Frame
        {
            public int FrameIndex;
            public double micronsPerPix = 1.0;
            public double totalArea;
            public double totalCoveredArea;
            public double totalUnCoveredArea;
            public bool gapIsVertical;
            public bool gapFound;
            public bool gapLost;
            public double gapFirstBound;
            public double gapSecondBound;
            public double gapLengthMicrons;
            public double gapAreaMicrons;
            public double gapCoveredAreaMicrons;
            public double gapUncoveredAreaMicrons;
            public string chartGapAreaOverTimeFileName = string.Empty;
            public string chartNonGapOverTimeFileName = string.Empty;
            public double gapClosedPercent;
            public double percentConfluent;
            public int cellCount;

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Like the recording's Equals: a null argument or one of another type gives false, and
            /// otherwise the field-wise == decides.
            /// </summary>
            public override bool Equals(object o)
            {
                Frame? other = o as Frame;

                if (other is not null)
                {
                    if (this == other)
                        return true;
                }

                return false;
            }

            public static bool operator !=(Frame current, Frame other)
            {
                return !(current == other);
            }

            /// <summary>
            /// Applies the same null rules and exact double comparison as the recording. It checks
            /// the fields from FrameIndex through gapClosedPercent only. percentConfluent and
            /// cellCount are never examined, so frames that differ only in those two fields compare
            /// equal.
            /// </summary>
            public static bool operator ==(Frame current, Frame other)
            {
                if (current is null)
                    return other is null ? true : false;
                else if (other is null)
                    return current is null ? true : false;

                if (current.FrameIndex != other.FrameIndex)
                    return false;
                else if (current.micronsPerPix != other.micronsPerPix)
                    return false;
                else if (current.totalArea != other.totalArea)
                    return false;
                else if (current.totalCoveredArea != other.totalCoveredArea)
                    return false;
                else if (current.totalUnCoveredArea != other.totalUnCoveredArea)
                    return false;
                else if (current.gapIsVertical != other.gapIsVertical)
                    return false;
                else if (current.gapFound != other.gapFound)
                    return false;
                else if (current.gapLost != other.gapLost)
                    return false;
                else if (current.gapFirstBound != other.gapFirstBound)
                    return false;
                else if (current.gapSecondBound != other.gapSecondBound)
                    return false;
                else if (current.gapLengthMicrons != other.gapLengthMicrons)
                    return false;
                else if (current.gapAreaMicrons != other.gapAreaMicrons)
                    return false;
                else if (current.gapCoveredAreaMicrons != other.gapCoveredAreaMicrons)
                    return false;
                else if (current.gapUncoveredAreaMicrons != other.gapUncoveredAreaMicrons)
                    return false;
                else if (current.chartGapAreaOverTimeFileName != other.chartGapAreaOverTimeFileName)
                    return false;
                else if (current.chartNonGapOverTimeFileName != other.chartNonGapOverTimeFileName)
                    return false;
                else if (current.gapClosedPercent != other.gapClosedPercent)
                    return false;

                return true;
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Casts with as, so a null argument or one of another type gives false before the
        /// field-wise == is reached.
        /// </summary>
        public override bool Equals(object o)
        {
            XMLWoundHealingTrackingFile? other = o as XMLWoundHealingTrackingFile;

            if (other is not null)
            {
                if (this == other)
                    return true;
            }

            return false;
        }

        public static bool operator !=(XMLWoundHealingTrackingFile current, XMLWoundHealingTrackingFile other)
        {
            return !(current == other);
        }

        /// <summary>
        /// Null handling matches the nested types. Recording is compared through XMLRecording's
        /// operator, then the fit points by count and position, then the two speed values. WellName
        /// and ErrorMessage from the base class take no part in the comparison.
        /// </summary>
        public static bool operator ==(XMLWoundHealingTrackingFile current, XMLWoundHealingTrackingFile other)
        {
            if (current is null)
                return other is null ? true : false;
            else if (other is null)
                return current is null ? true : false;

            if (current.Recording != other.Recording)
                return false;
            else if (current.aveGapCloseSpeedLinFit.Count() != other.aveGapCloseSpeedLinFit.Count())
                return false;
            else
            {
                for (int i = 0; i < current.aveGapCloseSpeedLinFit.Count(); i++)
                {
                    if (current.aveGapCloseSpeedLinFit[i] != other.aveGapCloseSpeedLinFit[i])
                        return false;
                }
            }

            if (current.aveGapCloseSpeedLinFitPerWelluM2PerMin != other.aveGapCloseSpeedLinFitPerWelluM2PerMin)
                return false;

            if (current.aveGapCloseSpeedPerWelluM2PerMin != other.aveGapCloseSpeedPerWelluM2PerMin)
                return false;

            return true;
        }

        /// <summary>
        /// Writes this object to Path through the XMLSerializer helper for this type.
        /// </summary>
        public override void Save(string Path)
        {
            XMLSerializer<XMLWoundHealingTrackingFile>.Save(this, Path);
        }

        /// <summary>
        /// Static counterpart of Save. It returns whatever the helper yields, and the signature
        /// allows that to be null, so callers must check before use.
        /// </summary>
        public static XMLWoundHealingTrackingFile? Load(string Path)
        {
            return XMLSerializer<XMLWoundHealingTrackingFile>.Load(Path);
        }
    }
}
