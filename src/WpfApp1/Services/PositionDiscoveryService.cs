/*
 * Turns a chosen input folder or an explicit file list into a map from position name to its files
 * and a numeric ID, plus one summary per position and a default output folder. Both entry points
 * build the map first with IDs at the -1 placeholder, then EnsureWellIds fills the IDs, and then
 * BuildSummaries reads those IDs, so that order must hold. Folder discovery checks the layout
 * against the input type and mode and throws InvalidOperationException with user-facing text when
 * it does not fit. Movie files are opened with OpenCV only to read their frame counts for the
 * summaries.
 */
using vellefen;
using OpenCvSharp;

namespace WpfApp1.Services
{
    public class PositionDiscoveryService : IPositionDiscoveryService
    {
        /// <summary>
        /// Throws ArgumentException for a blank path and DirectoryNotFoundException for a missing
        /// folder, and lets layout errors from the mapping step propagate unchanged.
        /// </summary>
        public PositionDiscoveryResult DiscoverFromFolder(string folderPath, bool isSingleWell, string inputType, bool isEndPointMode)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                throw new ArgumentException("Folder path is required", nameof(folderPath));
            }
            if (!Directory.Exists(folderPath))
            {
                throw new DirectoryNotFoundException($"Input folder not found: {folderPath}");
            }

            var wellMap = ValidateAndMapWells(folderPath, isSingleWell, inputType, isEndPointMode);
            EnsureWellIds(wellMap);
            var summaries = BuildSummaries(wellMap);
            var outputRoot = GetDefaultOutputRoot(folderPath);
            return new PositionDiscoveryResult(folderPath, outputRoot, wellMap, summaries);
        }

        public PositionDiscoveryResult DiscoverFromFiles(
            IEnumerable<string> filePaths,
            bool isSingleWell,
            bool isEndPointMode)
        {
            if (filePaths == null)
            {
                throw new ArgumentNullException(nameof(filePaths));
            }
            // Blank entries are dropped first, so a list holding only blanks counts as an empty
            // selection.
            var files = filePaths.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
            if (files.Count == 0)
            {
                throw new InvalidOperationException("No files were selected.");
            }

            // Validation: In Single Well mode, only one movie file makes sense
            // (multiple movie files = multiple time-lapse positions = suggest Multi-Well mode)
            if (isSingleWell && !isEndPointMode && files.Count > 1)
            {
                bool hasMovieFiles = files.Any(IsMovieFile);
                if (hasMovieFiles)
                {
                    throw new InvalidOperationException(
                        $"You selected {files.Count} movie files, but 'Single Well/Position' mode is enabled. " +
                        "Each movie file represents a separate time-lapse position. Please either:\n" +
                        "• Select only ONE movie file, or\n" +
                        "• Switch to 'Multi-Well' mode to analyze all files as separate positions.");
                }
            }

            var wellMap = new Dictionary<string, (List<string>, int)>(StringComparer.OrdinalIgnoreCase);

            // All files, images included, go into one well in the order they were selected,
            // without sorting.
            if (isSingleWell && !isEndPointMode)
            {
                // Single-well mode (non-End-Point): all selected files belong to one well
                wellMap["Well_A"] = (files, -1);
            }
            else
            {
                // End-Point mode or multi-well
                // Each file is a separate well
                foreach (var file in files)
                {
                    // The name comes from the file name without its extension, so two files called
                    // B01.png in different folders become B01 and B01_2; keys ignore case, so b01
                    // would also collide.
                    var wellName = Path.GetFileNameWithoutExtension(file);
                    if (string.IsNullOrWhiteSpace(wellName))
                    {
                        // Reached for a path like ".png", whose name without extension is empty.
                        wellName = $"Well_{wellMap.Count + 1}";
                    }
                    var uniqueName = GetUniqueWellName(wellName, wellMap);
                    wellMap[uniqueName] = (new List<string> { file }, -1);
                }
            }

            EnsureWellIds(wellMap);
            var summaries = BuildSummaries(wellMap);
            // Input and output roots come only from the first file's folder, even when other files
            // live elsewhere.
            var firstFile = files.First();
            var directory = Path.GetDirectoryName(firstFile) ?? string.Empty;
            // A bare file name has no directory part, so both roots come back empty.
            var outputRoot = string.IsNullOrEmpty(directory) ? string.Empty : GetDefaultOutputRoot(directory);
            return new PositionDiscoveryResult(directory, outputRoot, wellMap, summaries);
        }

        /// <summary>
        /// Output goes under Documents\VelleFen\&lt;input folder name&gt;, e.g. C:\data\run1
        /// gives ...\Documents\VelleFen\run1; inputs with the same folder name share one output
        /// root.
        /// </summary>
        public string GetDefaultOutputRoot(string inputRoot)
        {
            if (string.IsNullOrWhiteSpace(inputRoot))
            {
                return string.Empty;
            }

            var parent = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // A trailing separator gives an empty Name, so the result is then the VelleFen
            // folder itself.
            var label = new DirectoryInfo(inputRoot).Name;
            return Path.Combine(parent, "VelleFen", label);
        }

        /// <summary>
        /// Looks only at direct children of the folder, skips subfolders named "report" in any
        /// case, and compares input type strings exactly, so a differently cased type falls to the
        /// default branch and throws.
        /// </summary>
        private static Dictionary<string, (List<string> Files, int WellId)> ValidateAndMapWells(
            string folderPath,
            bool isSingleWell,
            string inputType,
            bool isEndPointMode)
        {
            var wellMap = new Dictionary<string, (List<string> Files, int WellId)>(StringComparer.OrdinalIgnoreCase);
            var files = Directory.GetFiles(folderPath);
            var subfolders = Directory.GetDirectories(folderPath)
                .Where(d => !Path.GetFileName(d).Equals("report", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // Enforce End-Point expectations early so the user receives tailored instructions.
            if (isEndPointMode && inputType == "FolderOfImages")
            {
                if (subfolders.Length > 0)
                {
                    MapEndPointSubfolders(subfolders, wellMap);
                }
                else
                {
                    MapEndPointFlatFolder(files, wellMap);
                }
                return wellMap;
            }

            if (isSingleWell)
            {
                switch (inputType)
                {
                    case "FolderOfImages":
                        // The ordinal case-insensitive sort sets the frame order by file name, so
                        // img10.png comes before img2.png.
                        var imageFiles = files.Where(IsImageFile).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                        if (imageFiles.Any())
                        {
                            wellMap["Well_A"] = (imageFiles, -1);
                        }
                        else
                        {
                            throw new InvalidOperationException("The folder does not contain any valid image files.");
                        }
                        break;

                    case "MovieFile":
                        // Length counts every top-level file whatever its extension, so a movie
                        // lying next to any other file fails; subfolders do not count.
                        if (files.Length == 1 && IsMovieFile(files[0]))
                        {
                            wellMap["Well_A"] = (new List<string> { files[0] }, -1);
                        }
                        else
                        {
                            throw new InvalidOperationException("The folder must contain exactly one movie file.");
                        }
                        break;

                    case "TiffFile":
                        if (files.Length == 1 && IsTiffFile(files[0]))
                        {
                            wellMap["Well_A"] = (new List<string> { files[0] }, -1);
                        }
                        else
                        {
                            throw new InvalidOperationException("The folder must contain exactly one TIFF file.");
                        }
                        break;

                    case "SingleImage":
                        if (files.Length == 1 && IsImageFile(files[0]))
                        {
                            wellMap["Well_A"] = (new List<string> { files[0] }, -1);
                        }
                        else
                        {
                            throw new InvalidOperationException("The folder must contain exactly one image file.");
                        }
                        break;

                    default:
                        throw new InvalidOperationException("Invalid input type selected.");
                }
            }
            else
            {
                // Multi-well mode
                switch (inputType)
                {
                    case "FolderOfImages":
                        // Every non-report subfolder must hold images in its own top level, and
                        // one empty subfolder aborts the whole discovery instead of being skipped.
                        if (subfolders.Length == 0)
                        {
                            throw new InvalidOperationException("The folder does not contain any subfolders. For multi-well 'Folder of Images' mode, the selected folder should contain subfolders (one per well), each with image files.");
                        }
                        foreach (var subfolder in subfolders)
                        {
                            var imagesInFolder = Directory.GetFiles(subfolder)
                                .Where(IsImageFile)
                                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                                .ToList();
                            if (imagesInFolder.Any())
                            {
                                var wellName = GetUniqueWellName(Path.GetFileName(subfolder), wellMap);
                                wellMap[wellName] = (imagesInFolder, -1);
                            }
                            else
                            {
                                throw new InvalidOperationException($"Subfolder '{Path.GetFileName(subfolder)}' does not contain any valid image files.");
                            }
                        }
                        if (wellMap.Count == 0)
                        {
                            throw new InvalidOperationException("No valid wells found. Each subfolder must contain image files (jpg, png, bmp, tif).");
                        }
                        break;

                    case "MovieFile":
                        // Unlike the single-well branch, files of other types are ignored here;
                        // each movie becomes its own well.
                        var movieFiles = files.Where(IsMovieFile).ToList();
                        if (movieFiles.Any())
                        {
                            foreach (var movieFile in movieFiles)
                            {
                                var wellName = GetUniqueWellName(Path.GetFileNameWithoutExtension(movieFile), wellMap);
                                wellMap[wellName] = (new List<string> { movieFile }, -1);
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException("The folder does not contain any valid movie files.");
                        }
                        break;

                    case "TiffFile":
                        var tiffFiles = files.Where(IsTiffFile).ToList();
                        if (tiffFiles.Any())
                        {
                            foreach (var tiffFile in tiffFiles)
                            {
                                var wellName = GetUniqueWellName(Path.GetFileNameWithoutExtension(tiffFile), wellMap);
                                wellMap[wellName] = (new List<string> { tiffFile }, -1);
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException("The folder does not contain any valid TIFF files.");
                        }
                        break;

                    case "SingleImage":
                        var singleImages = files.Where(IsImageFile).ToList();
                        if (singleImages.Any())
                        {
                            foreach (var img in singleImages)
                            {
                                var wellName = GetUniqueWellName(Path.GetFileNameWithoutExtension(img), wellMap);
                                wellMap[wellName] = (new List<string> { img }, -1);
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException("The folder does not contain any valid image files.");
                        }
                        break;

                    default:
                        throw new InvalidOperationException("Invalid input type selected.");
                }
            }

            return wellMap;
        }

        /// <summary>
        /// Existing non-negative IDs are kept and each -1 entry takes the lowest free ID, going
        /// through the keys in enumeration order. For example, IDs -1, 0, -1 become 1, 0, 2. The
        /// keys are copied to a list first because the loop writes back into the dictionary.
        /// </summary>
        private static void EnsureWellIds(Dictionary<string, (List<string> Files, int WellId)> wellMap)
        {
            // Keep any existing IDs; assign the next available numeric ID to entries missing one.
            var usedIds = new HashSet<int>(wellMap.Values.Select(v => v.WellId).Where(id => id >= 0));
            var nextId = 0;

            foreach (var key in wellMap.Keys.ToList())
            {
                var entry = wellMap[key];
                if (entry.WellId >= 0)
                {
                    continue;
                }

                while (usedIds.Contains(nextId))
                {
                    nextId++;
                }

                wellMap[key] = (entry.Files, nextId);
                usedIds.Add(nextId);
            }
        }

        /// <summary>
        /// Images are sorted by file name before mapping, so wells are added in that order and get
        /// IDs in that order.
        /// </summary>
        private static void MapEndPointFlatFolder(string[] files, Dictionary<string, (List<string> Files, int WellId)> map)
        {
            // Every loose image in the folder is treated as its own well (single EP image).
            var imageFiles = files
                .Where(IsImageFile)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (imageFiles.Count == 0)
            {
                throw new InvalidOperationException("The folder does not contain any valid image files for End-Point analysis.");
            }

            foreach (var imageFile in imageFiles)
            {
                var wellName = GetUniqueWellName(Path.GetFileNameWithoutExtension(imageFile), map);
                map[wellName] = (new List<string> { imageFile }, -1);
            }
        }

        /// <summary>
        /// Only image files are counted, so a subfolder holding one .png and a .txt passes.
        /// Subfolders are taken in the order the file system returns them, so the order of names
        /// and IDs follows that listing.
        /// </summary>
        private static void MapEndPointSubfolders(string[] subfolders, Dictionary<string, (List<string> Files, int WellId)> map)
        {
            // Each subfolder must supply exactly one image to identify the single EP frame to analyze.
            if (subfolders.Length == 0)
            {
                throw new InvalidOperationException("No subfolders were found for End-Point analysis.");
            }

            foreach (var subfolder in subfolders)
            {
                var imagesInFolder = Directory.GetFiles(subfolder)
                    .Where(IsImageFile)
                    .ToList();
                var folderName = Path.GetFileName(subfolder);

                if (imagesInFolder.Count == 0)
                {
                    throw new InvalidOperationException($"Subfolder '{folderName}' does not contain any valid image files.");
                }

                if (imagesInFolder.Count != 1)
                {
                    throw new InvalidOperationException($"Subfolder '{folderName}' must contain exactly one image when using End-Point mode.");
                }

                var wellName = GetUniqueWellName(folderName, map);
                map[wellName] = (new List<string> { imagesInFolder[0] }, -1);
            }
        }

        /// <summary>
        /// Adds _2, _3 and so on until the name is free, so a third "A" becomes A_3. A blank name
        /// becomes Well_{count+1}, which is itself suffixed if that name is already taken. The
        /// check uses the map's comparer, so it ignores case.
        /// </summary>
        private static string GetUniqueWellName(string desiredName, Dictionary<string, (List<string> Files, int WellId)> map)
        {
            var baseName = string.IsNullOrWhiteSpace(desiredName)
                ? $"Well_{map.Count + 1}"
                : desiredName;

            var uniqueName = baseName;
            var counter = 2;

            while (map.ContainsKey(uniqueName))
            {
                uniqueName = $"{baseName}_{counter++}";
            }

            return uniqueName;
        }

        /// <summary>
        /// Produces one summary per map entry. ImageFolder is the directory of the first file, or
        /// empty if the list is empty.
        /// </summary>
        private static IReadOnlyList<PositionSummary> BuildSummaries(Dictionary<string, (List<string> Files, int WellId)> wellMap)
        {
            var summaries = new List<PositionSummary>();

            foreach (var kvp in wellMap)
            {
                var sourceType = DetermineSourceType(kvp.Value.Files);
                var imageCount = CountSupportedFiles(kvp.Value.Files);
                var firstFile = kvp.Value.Files.FirstOrDefault() ?? string.Empty;
                var imageFolder = !string.IsNullOrEmpty(firstFile)
                    ? (Path.GetDirectoryName(firstFile) ?? string.Empty)
                    : string.Empty;

                summaries.Add(new PositionSummary
                {
                    PositionName = kvp.Key,
                    SourceType = sourceType,
                    ImageFolder = imageFolder,
                    ImageCount = imageCount,
                    WellID = kvp.Value.WellId
                });
            }

            return summaries;
        }

        /// <summary>
        /// Each category needs every file to match; an empty list gives Unknown and any mix gives
        /// Mixed.
        /// </summary>
        private static string DetermineSourceType(List<string> files)
        {
            if (files.Count == 0)
            {
                return "Unknown";
            }

            if (files.All(IsImageFile))
            {
                return "Image";
            }

            if (files.All(IsMovieFile))
            {
                return "Movie";
            }

            if (files.All(IsTiffFile))
            {
                return "Tiff";
            }

            return "Mixed";
        }

        /// <summary>
        /// Each image or TIFF adds 1. A movie adds the frame count from its container, cast from
        /// double with truncation, or 1 when the count is not positive or the file cannot be
        /// opened. Other extensions add nothing. For example, two images and a 300-frame movie give
        /// 302.
        /// </summary>
        private static int CountSupportedFiles(List<string> files)
        {
            int count = 0;

            foreach (var file in files)
            {
                if (IsMovieFile(file))
                {
                    // Open the file to get actual frame count without loading all frames
                    try
                    {
                        using var capture = new VideoCapture(file, VideoCaptureAPIs.ANY);
                        if (capture.IsOpened())
                        {
                            var frameCount = (int)capture.Get(VideoCaptureProperties.FrameCount);
                            count += frameCount > 0 ? frameCount : 1;
                        }
                        else
                        {
                            count++;
                        }
                    }
                    catch
                    {
                        // If we can't open or read the video, fallback to counting the file as 1
                        count++;
                    }
                }
                else if (IsImageFile(file) || IsTiffFile(file))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// The extension is lower-cased before matching, so .JPG counts. The list includes .tif and
        /// .tiff, so TIFF files also satisfy this check.
        /// </summary>
        private static bool IsImageFile(string filePath)
        {
            var supported = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".tiff", ".tif" };
            return supported.Contains(Path.GetExtension(filePath).ToLowerInvariant());
        }

        private static bool IsMovieFile(string filePath)
        {
            var supported = new[] { ".avi", ".mov", ".mp4" };
            return supported.Contains(Path.GetExtension(filePath).ToLowerInvariant());
        }

        private static bool IsTiffFile(string filePath)
        {
            var supported = new[] { ".tiff", ".tif" };
            return supported.Contains(Path.GetExtension(filePath).ToLowerInvariant());
        }
    }
}

namespace WpfApp1.Services
{
    /// <summary>
    /// Holds the discovery output. The constructor rejects a null map or list but accepts empty or
    /// null root strings, and keeps the caller's dictionary instance as WellMap.
    /// </summary>
    public class PositionDiscoveryResult
    {
        public PositionDiscoveryResult(
            string inputRoot,
            string defaultOutputRoot,
            Dictionary<string, (List<string> Files, int WellId)> wellMap,
            IReadOnlyList<PositionSummary> positions)
        {
            InputRoot = inputRoot;
            DefaultOutputRoot = defaultOutputRoot;
            WellMap = wellMap ?? throw new ArgumentNullException(nameof(wellMap));
            Positions = positions ?? throw new ArgumentNullException(nameof(positions));
        }

        public string InputRoot { get; }
        public string DefaultOutputRoot { get; }
        public Dictionary<string, (List<string> Files, int WellId)> WellMap { get; }
        public IReadOnlyList<PositionSummary> Positions { get; }
    }
}
