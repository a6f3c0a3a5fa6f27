/*
 * Reads header fields and embedded OME-XML metadata from TIFF files through LibTiff.Net and
 * exposes them as a read-only snapshot. Each public method on VideoTools opens the file read-only,
 * reads from the directory that is current after opening, and closes the file before returning, so
 * no TIFF handle outlives a call. TaggedImageHeader.Read copies baseline tags into properties,
 * falling back to fixed defaults for absent tags. It then hands the ImageDescription text to a
 * vendor-chosen OmeParser. The CellCyte parser walks that XML into an OmeData, whose sizes stay at
 * -1 and whose strings stay empty for anything it cannot find.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Text.Json;
using BitMiracle.LibTiff.Classic;
using System.Xml.Linq;

namespace vellefen
{
    /// <summary>
    /// Holds no instance state, so one VideoTools can serve any number of files in turn.
    /// </summary>
    public class VideoTools
    {
        /// <summary>
        /// Entries carry a leading dot and are lowercase, so matching is up to the caller; a value
        /// from Path.GetExtension has the dot but keeps the file's case.
        /// </summary>
        public static readonly string[] SupportedImageExtensions = { ".tif", ".tiff", ".jpg", ".jpeg", ".png", ".bmp" };
        public static readonly string[] SupportedVideoExtensions = { ".mp4", ".avi", ".mkv", ".mov" };

        /// <summary>
        /// Setters are private, so Read is the only way to fill an instance; a header built any
        /// other way keeps the initializer values below.
        /// </summary>
        public class TaggedImageHeader
        {
            /// <summary>
            /// Holds the raw ImageDescription text, which is also the input the OME parser reads;
            /// it is empty when the tag is absent.
            /// </summary>
            public string ImageDescription { get; private set; } = string.Empty;
            public int BitsPerPixel { get; private set; }
            public int SamplesPerPixel { get; private set; }
            public int ImageHeight { get; private set; }
            public int ImageWidth { get; private set; }
            public int ImageDepth { get; private set; }
            public int TileHeight { get; private set; }
            public int TileWidth { get; private set; }
            public int XResolution { get; private set; }
            public int YResolution { get; private set; }
            /// <summary>
            /// These enum defaults match the fallbacks Read uses for missing tags, so a fresh
            /// header and one read from a file without those tags agree.
            /// </summary>
            public ResUnit ResolutionUnit { get; private set; } = ResUnit.CENTIMETER;
            public Compression ImageCompression { get; private set; } = Compression.NONE;
            public PlanarConfig ImagePlanarConfig { get; private set; } = PlanarConfig.CONTIG;
            public Photometric ImagePhotometric { get; private set; } = Photometric.RGB;
            public FillOrder ImageFillOrder { get; private set; } = FillOrder.MSB2LSB;
            public Orientation ImageOrientation { get; private set; } = Orientation.TOPLEFT;
            public FileType SubFileType { get; private set; } = FileType.PAGE;
            /// <summary>
            /// Never null, since Read replaces it with the parser's result or a fresh OmeData.
            /// </summary>
            public OmeData ImageOmeData { get; private set; } = new OmeData();

            /// <summary>
            /// Reads every field from the directory currently selected on tif, and the caller owns
            /// tif and must keep it open until this returns. GetField gives null for a missing tag,
            /// and the null-conditional chain turns that into the listed default, which is 0 for
            /// the integer fields.
            /// </summary>
            internal static TaggedImageHeader Read(Tiff tif, OmeVendor vendor = OmeVendor.CellCyte)
            {
                // Only the first value of each tag is used. SUBFILETYPE is fetched twice: an
                // absent tag and a stored 0 both end up as FileType.PAGE, while any nonzero value,
                // e.g. 1, is cast straight to FileType.
                var baseline = new TaggedImageHeader
                {
                    ImageDescription = tif.GetField(TiffTag.IMAGEDESCRIPTION)?[0].ToString() ?? "",
                    ImageWidth = tif.GetField(TiffTag.IMAGEWIDTH)?[0].ToInt() ?? 0,
                    ImageHeight = tif.GetField(TiffTag.IMAGELENGTH)?[0].ToInt() ?? 0,
                    ImageDepth = tif.GetField(TiffTag.IMAGEDEPTH)?[0].ToInt() ?? 0,
                    BitsPerPixel = tif.GetField(TiffTag.BITSPERSAMPLE)?[0].ToInt() ?? 0,
                    SamplesPerPixel = tif.GetField(TiffTag.SAMPLESPERPIXEL)?[0].ToInt() ?? 0,
                    TileWidth = tif.GetField(TiffTag.TILEWIDTH)?[0].ToInt() ?? 0,
                    TileHeight = tif.GetField(TiffTag.TILELENGTH)?[0].ToInt() ?? 0,
                    XResolution = tif.GetField(TiffTag.XRESOLUTION)?[0].ToInt() ?? 0,
                    YResolution = tif.GetField(TiffTag.YRESOLUTION)?[0].ToInt() ?? 0,
                    ResolutionUnit = (ResUnit)(tif.GetField(TiffTag.RESOLUTIONUNIT)?[0].ToInt() ?? (int)ResUnit.CENTIMETER),
                    ImageCompression = (Compression)(tif.GetField(TiffTag.COMPRESSION)?[0].ToInt() ?? (int)Compression.NONE),
                    ImagePlanarConfig = (PlanarConfig)(tif.GetField(TiffTag.PLANARCONFIG)?[0].ToInt() ?? (int)PlanarConfig.CONTIG),
                    ImagePhotometric = (Photometric)(tif.GetField(TiffTag.PHOTOMETRIC)?[0].ToInt() ?? (int)Photometric.RGB),
                    ImageFillOrder = (FillOrder)(tif.GetField(TiffTag.FILLORDER)?[0].ToInt() ?? (int)FillOrder.MSB2LSB),
                    ImageOrientation = (Orientation)(tif.GetField(TiffTag.ORIENTATION)?[0].ToInt() ?? (int)Orientation.TOPLEFT),
                    SubFileType = (FileType)((tif.GetField(TiffTag.SUBFILETYPE)?[0].ToInt() ?? 0) != 0 ? tif.GetField(TiffTag.SUBFILETYPE)[0].ToInt() : (int)FileType.PAGE)
                };

                // Same text as baseline.ImageDescription; an empty string makes the CellCyte
                // parser return defaults at once.
                var omeDescription = tif.GetField(TiffTag.IMAGEDESCRIPTION)?[0].ToString() ?? "";
                var omeParser = OmeParser.Create(vendor);
                // Parser errors do not escape here, because the CellCyte parser catches them and
                // returns whatever it filled so far.
                baseline.ImageOmeData = omeParser.Parse(omeDescription) ?? new OmeData();

                return baseline;
            }

            /// <summary>
            /// Sizes and TimeIncrement use -1 for "not present" and the physical sizes use 0, so
            /// callers check IsValid before relying on SizeX and SizeY.
            /// </summary>
            public class OmeData
            {
                public int SizeX { get; set; } = -1;
                public int SizeY { get; set; } = -1;
                public int SizeZ { get; set; } = -1;
                public int SizeC { get; set; } = -1;
                public int SizeT { get; set; } = -1;
                public float PhysicalSizeX { get; set; }
                public float PhysicalSizeY { get; set; }
                public int TimeIncrement { get; set; } = -1;

                /// <summary>
                /// One pixel's share of the image width. With the default SizeX of -1 it is -1, and
                /// a SizeX of 0 gives infinity.
                /// </summary>
                public double Resolution => (1.0 / SizeX);

                /// <summary>
                /// Example: SizeX 512 with SizeY 0 gives false; only SizeX and SizeY are checked,
                /// so SizeZ, SizeC and SizeT may still be -1.
                /// </summary>
                public bool IsValid => SizeX > 0 && SizeY > 0;

                public List<ChannelInfo> Channels { get; set; } = new List<ChannelInfo>();
                /// <summary>
                /// Device and Objective are public fields created up front, so they are never null;
                /// their strings stay empty unless the XML has the matching Instrument child.
                /// </summary>
                public MicroscopeInfo Device = new MicroscopeInfo();
                public ObjectiveInfo Objective = new ObjectiveInfo();

                public class MicroscopeInfo
                {
                    public string Manufacturer { get; set; } = string.Empty;
                    public string Model { get; set; } = string.Empty;
                    public string SerialNumber { get; set; } = string.Empty;
                    public string Type { get; set; } = string.Empty;
                }

                public class ObjectiveInfo
                {
                    public string Id { get; set; } = string.Empty;
                    public string Manufacturer { get; set; } = string.Empty;
                    public string Model { get; set; } = string.Empty;
                    public string SerialNumber { get; set; } = string.Empty;
                    public string EffectiveMagnification { get; set; } = string.Empty;
                    public string Immersion { get; set; } = string.Empty;
                    public string Correction { get; set; } = string.Empty;
                    public string LensNA { get; set; } = string.Empty;
                    public string NominalMagnification { get; set; } = string.Empty;
                    public string WorkingDistance { get; set; } = string.Empty;
                }

                public class ChannelInfo
                {
                    public string Id { get; set; } = string.Empty;
                    public string Name { get; set; } = string.Empty;
                    public string Color { get; set; } = string.Empty;
                }
            }

            /// <summary>
            /// Picks a parsing strategy per vendor, and Create is the only way to get an instance
            /// because the concrete parsers are private.
            /// </summary>
            private abstract class OmeParser
            {
                public abstract OmeData Parse(string data);

                /// <summary>
                /// CellCyte maps to CellCyteOmeParser; None and any other value, including an
                /// undefined integer cast to OmeVendor, fall to NoVendorOmeParser.
                /// </summary>
                public static OmeParser Create(OmeVendor vendor)
                {
                    switch (vendor)
                    {
                        case OmeVendor.CellCyte:
                            return new CellCyteOmeParser();
                        default:
                            return new NoVendorOmeParser();
                    }
                }
            }

            private class NoVendorOmeParser : OmeParser
            {
                /// <summary>
                /// Ignores its input and returns an all-default OmeData.
                /// </summary>
                public override OmeData Parse(string data)
                {
                    return new OmeData();
                }
            }

            private class CellCyteOmeParser : OmeParser
            {
                /// <summary>
                /// Fills ome step by step and returns it on every path, so a failure partway leaves
                /// a partly filled object rather than null.
                /// </summary>
                public override OmeData Parse(string data)
                {
                    var ome = new OmeData();
                    if (string.IsNullOrEmpty(data)) return ome;

                    try
                    {
                        // Text that is not XML, such as a plain description, throws here and lands
                        // in the catch, giving an all-default result.
                        var doc = XDocument.Parse(data);
                        var root = doc.Root;
                        if (root == null) return ome;

                        // Element names are qualified with the root's default namespace, while
                        // attributes are read without one, since unprefixed XML attributes belong
                        // to no namespace.
                        var ns = root.GetDefaultNamespace();
                        // Only the first Image and its first Pixels child are read; with several
                        // Image elements the later ones are ignored.
                        var imageElement = root.Element(ns + "Image")?.Element(ns + "Pixels");
                        if (imageElement == null) return ome;

                        // int.Parse uses the current culture and float.Parse the invariant culture. A
                        // malformed value throws into the catch below, and the fields assigned before it
                        // keep their parsed values.
                        ome.SizeX = int.Parse(imageElement.Attribute("SizeX")?.Value ?? "-1");
                        ome.SizeY = int.Parse(imageElement.Attribute("SizeY")?.Value ?? "-1");
                        ome.SizeZ = int.Parse(imageElement.Attribute("SizeZ")?.Value ?? "-1");
                        ome.SizeC = int.Parse(imageElement.Attribute("SizeC")?.Value ?? "-1");
                        ome.SizeT = int.Parse(imageElement.Attribute("SizeT")?.Value ?? "-1");
                        // A missing physical size parses "0" and so stays 0; for example,
                        // PhysicalSizeX="0.65" gives 0.65f.
                        ome.PhysicalSizeX = float.Parse(imageElement.Attribute("PhysicalSizeX")?.Value ?? "0", CultureInfo.InvariantCulture);
                        ome.PhysicalSizeY = float.Parse(imageElement.Attribute("PhysicalSizeY")?.Value ?? "0", CultureInfo.InvariantCulture);
                        ome.TimeIncrement = int.Parse(imageElement.Attribute("TimeIncrement")?.Value ?? "-1");

                        // Each Channel child of Pixels becomes one ChannelInfo in document order,
                        // and a missing ID, Name or Color attribute becomes an empty string.
                        var channels = imageElement.Elements(ns + "Channel");
                        if (channels != null)
                        {
                            foreach (var channel in channels)
                            {
                                var channelInfo = new OmeData.ChannelInfo();
                                channelInfo.Id = channel.Attribute("ID")?.Value ?? "";
                                channelInfo.Name = channel.Attribute("Name")?.Value ?? "";
                                channelInfo.Color = channel.Attribute("Color")?.Value ?? "";
                                ome.Channels.Add(channelInfo);
                            }
                        }

                        // Instrument is looked up separately for the Microscope and for the
                        // Objective. Only the first of each is read, and a missing one leaves its
                        // defaults untouched.
                        var instrumentElement = root.Element(ns + "Instrument")?.Element(ns + "Microscope");
                        if (instrumentElement != null)
                        {
                            ome.Device.Manufacturer = instrumentElement.Attribute("Manufacturer")?.Value ?? "";
                            ome.Device.Model = instrumentElement.Attribute("Model")?.Value ?? "";
                            ome.Device.SerialNumber = instrumentElement.Attribute("SerialNumber")?.Value ?? "";
                            ome.Device.Type = instrumentElement.Attribute("Type")?.Value ?? "";
                        }

                        var objectiveElement = root.Element(ns + "Instrument")?.Element(ns + "Objective");
                        if (objectiveElement != null)
                        {
                            ome.Objective.Manufacturer = objectiveElement.Attribute("Manufacturer")?.Value ?? "";
                            ome.Objective.Model = objectiveElement.Attribute("Model")?.Value ?? "";
                            ome.Objective.SerialNumber = objectiveElement.Attribute("SerialNumber")?.Value ?? "";
                            // The OME attribute CalibratedMagnification is stored under
                            // EffectiveMagnification; all objective values stay as unparsed
                            // strings.
                            ome.Objective.EffectiveMagnification = objectiveElement.Attribute("CalibratedMagnification")?.Value ?? "";
                            ome.Objective.Correction = objectiveElement.Attribute("Correction")?.Value ?? "";
                            ome.Objective.Id = objectiveElement.Attribute("ID")?.Value ?? "";
                            ome.Objective.Immersion = objectiveElement.Attribute("Immersion")?.Value ?? "";
                            ome.Objective.LensNA = objectiveElement.Attribute("LensNA")?.Value ?? "";
                            ome.Objective.NominalMagnification = objectiveElement.Attribute("NominalMagnification")?.Value ?? "";
                            ome.Objective.WorkingDistance = objectiveElement.Attribute("WorkingDistance")?.Value ?? "";
                        }
                    }
                    catch (Exception)
                    {
                    }

                    return ome;
                }
            }

            /// <summary>
            /// Read uses CellCyte when no vendor is passed.
            /// </summary>
            public enum OmeVendor
            {
                None,
                CellCyte
            }
        }

        /// <summary>
        /// A null handle from Tiff.Open is reported as FileNotFoundException, whatever the cause.
        /// The using block disposes the handle even when Read throws.
        /// </summary>
        public TaggedImageHeader GetOMEHeader(string filePath)
        {
            using (var tif = Tiff.Open(filePath, "r"))
            {
                if (tif == null)
                {
                    throw new FileNotFoundException($"Could not open TIFF file: {filePath}");
                }
                return TaggedImageHeader.Read(tif, TaggedImageHeader.OmeVendor.CellCyte);
            }
        }

        /// <summary>
        /// Counts the TIFF directories (pages) and returns that count; a file with zero directories
        /// throws InvalidOperationException rather than returning 0.
        /// </summary>
        public int tiffGetNumberChannels(string filePath)
        {
            using (var tif = Tiff.Open(filePath, "r"))
            {
                if (tif == null)
                {
                    throw new FileNotFoundException($"Could not open TIFF file: {filePath}");
                }

                int num_directories = tif.NumberOfDirectories();
                if (num_directories == 0 )
                {
                    throw new InvalidOperationException($"No directories found in TIFF file: {filePath}");
                }
                
                return num_directories;
            }
        }

        /// <summary>
        /// Reads the IMAGELENGTH tag of the directory current after opening and returns its first
        /// value, or 1 when the tag is missing.
        /// </summary>
        public int tiffGetNumberTimePoints(string filePath, int directoryIndex)
        {
            using (var tif = Tiff.Open(filePath, "r"))
            {
                if (tif == null)
                {
                    throw new FileNotFoundException($"Could not open TIFF file: {filePath}");
                }

                var kwValues = tif.GetField(TiffTag.IMAGELENGTH);
                return kwValues?[0].ToInt() ?? 1;
            }
        }
    }
}
