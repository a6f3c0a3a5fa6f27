using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace vellefen;

/// <summary>
/// Performs inference using a U-Net ONNX model for cell migration detection.
/// </summary>
public class CellMigrationInference : IDisposable
{
    /// <summary>
    /// Loading the model is the expensive step, so one session serves every detection call made on
    /// this instance.
    /// </summary>
    private readonly InferenceSession _session;
    private readonly PatchProcessor _patchProcessor;
    /// <summary>
    /// Process-wide instance guarded by _sharedLock. The first modelPath wins, and later calls with
    /// a different path still get the model loaded first.
    /// </summary>
    private static CellMigrationInference? _sharedInstance;
    private static readonly object _sharedLock = new object();

    /// <summary>
    /// Throws FileNotFoundException before any session is created, so a bad path never leaves a
    /// half-built instance.
    /// </summary>
    public CellMigrationInference(string modelPath)
    {
        if (!File.Exists(modelPath))
            throw new FileNotFoundException($"Model file not found: {modelPath}");

        _session = new InferenceSession(modelPath);
        _patchProcessor = new PatchProcessor();
    }

    /// <summary>
    /// Gets or creates a shared instance of CellMigrationInference to avoid reloading the model.
    /// </summary>
    public static CellMigrationInference GetOrCreateShared(string modelPath)
    {
        // The lock makes check-then-create atomic, so concurrent first callers cannot each load a
        // model.
        lock (_sharedLock)
        {
            if (_sharedInstance == null)
            {
                _sharedInstance = new CellMigrationInference(modelPath);
            }
            return _sharedInstance;
        }
    }

    /// <summary>
    /// Disposes the shared instance.
    /// </summary>
    public static void DisposeShared()
    {
        lock (_sharedLock)
        {
            // After this the next GetOrCreateShared call loads a fresh session. Callers still
            // holding the old reference keep a disposed session.
            _sharedInstance?.Dispose();
            _sharedInstance = null;
        }
    }

    /// <summary>
    /// Detects cell centers in the given image.
    /// </summary>
    public List<Point> DetectCellCenters(string imagePath)
    {
        using (var rawImage = Cv2.ImRead(imagePath, ImreadModes.Color))
        {
            // ImRead does not throw on a missing or unreadable file. It returns an empty Mat, so
            // emptiness is the only failure signal here.
            if (rawImage.Empty())
                throw new FileNotFoundException($"Image file not found or invalid: {imagePath}");

            return DetectCellCenters(rawImage);
        }
    }

    /// <summary>
    /// Detects cell centers in the given image Mat.
    /// </summary>
    public List<Point> DetectCellCenters(Mat rawImage)
    {
        return DetectCellCentersWithProbabilityMap(rawImage, out _);
    }

    /// <summary>
    /// Detects cell centers and optionally returns the probability map.
    /// </summary>
    /// <param name="rawImage">Input image Mat.</param>
    /// <param name="probabilityMap">Output probability map Mat (optional).</param>
    /// <returns>List of detected cell center points.</returns>
    public List<Point> DetectCellCentersWithProbabilityMap(Mat rawImage, out Mat? probabilityMap)
    {
        // Stays null whenever no patches are extracted or any step throws, so callers must check
        // it before use.
        probabilityMap = null;

        // Preprocess raw image (convert to RGB, normalize)
        // The shared instance serves wells analysed at once, and the patch layout follows each image's size.
        lock (_patchProcessor)
        using (var preprocessed = PreprocessImage(rawImage))
        {
            // Extract patches
            var patches = _patchProcessor.ExtractPatches(preprocessed);
            // An image yielding no patches gives an empty list with no model call and a null
            // probability map.
            if (patches.Count == 0)
                return new List<Point>();

            // The patches are owned here and released in the finally even when inference throws.
            try
            {
                // Build input tensor: shape [N, 256, 256, 3]
                var inputTensor = BuildInputTensor(patches);

                // Get input name
                string inputName = _session.InputMetadata.Keys.First();

                // Run inference
                var inputs = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
                };

                // Results are native OnnxRuntime values and must be disposed to release their
                // buffers.
                using (var results = _session.Run(inputs))
                {
                    using (var firstResult = results.First())
                    {
                        // The ONNX model returns a Tensor<float> directly (flattened array)
                        // We need to access it as a Tensor<float> and convert to DenseTensor<float>
                        var tensor = firstResult.AsTensor<float>();
                        // Only a dense output layout is handled. Any other tensor kind makes the
                        // cast yield null and raises below.
                        var outputTensor = tensor as DenseTensor<float>;
                        
                        if (outputTensor == null)
                            throw new InvalidOperationException("Failed to get output tensor.");

                        // Convert output tensor to list of probability maps
                        var outputMaps = ConvertTensorToPatches(outputTensor);

                        // The per-patch maps are disposed in the finally. The merged map is
                        // handled separately because a clone of it is handed to the caller.
                        try
                        {
                            // Merge patches to get full probability map
                            var mergedMap = _patchProcessor.MergePatches(outputMaps, preprocessed.Rows, preprocessed.Cols);

                            // Apply connected component labeling and extract centroids
                            var centroids = FindCentroids(mergedMap);

                            // The caller receives an independent copy and owns its disposal.
                            probabilityMap = mergedMap.Clone();
                            mergedMap.Dispose();

                            return centroids;
                        }
                        finally
                        {
                            foreach (var map in outputMaps)
                                map.Dispose();
                        }
                    }
                }
            }
            finally
            {
                foreach (var patch in patches)
                    patch.Dispose();
            }
        }
    }

    /// <summary>
    /// Preprocesses raw image: converts BGR to RGB, normalizes to [0, 1].
    /// </summary>
    private Mat PreprocessImage(Mat source)
    {
        using (var rgb = new Mat())
        {
            // Convert BGR to RGB
            Cv2.CvtColor(source, rgb, ColorConversionCodes.BGR2RGB);

            // Convert to float32 and normalize [0, 1]
            var normalized = new Mat();
            // Scaling by 1/255 maps 8-bit values 0..255 into 0.0..1.0. For example, 128 becomes
            // about 0.502.
            rgb.ConvertTo(normalized, MatType.CV_32FC3, 1.0 / 255.0);

            return normalized;
        }
    }

    /// <summary>
    /// Builds input tensor with shape [N, 256, 256, 3].
    /// </summary>
    private DenseTensor<float> BuildInputTensor(List<Mat> patches)
    {
        // Every patch is read as exactly 256x256 with three float channels, so patches of any
        // other size or type break the indexing below.
        var tensor = new DenseTensor<float>(new[] { patches.Count, PatchProcessor.PatchSize, PatchProcessor.PatchSize, 3 });

        // Get span for direct access
        var span = tensor.Buffer.Span;

        // Offsets are NHWC, meaning channel varies fastest. Pixel (y=1, x=2) of patch 1 starts at
        // 196608 + 768 + 6 = 197382.
        const int patchSize = PatchProcessor.PatchSize * PatchProcessor.PatchSize * 3;
        const int rowSize = PatchProcessor.PatchSize * 3;

        for (int i = 0; i < patches.Count; i++)
        {
            var patch = patches[i];
            var indexer = patch.GetGenericIndexer<Vec3f>();

            int patchOffset = i * patchSize;

            for (int y = 0; y < PatchProcessor.PatchSize; y++)
            {
                int rowOffset = patchOffset + y * rowSize;
                for (int x = 0; x < PatchProcessor.PatchSize; x++)
                {
                    var pixel = indexer[y, x];
                    int offset = rowOffset + x * 3;
                    
                    // Channels are copied in stored order. PreprocessImage already swapped BGR to
                    // RGB, so Item0 is red.
                    span[offset] = pixel.Item0;     // R
                    span[offset + 1] = pixel.Item1; // G
                    span[offset + 2] = pixel.Item2; // B
                }
            }
        }

        return tensor;
    }

    /// <summary>
    /// Converts output tensor to list of single-channel probability map Mats.
    /// </summary>
    private List<Mat> ConvertTensorToPatches(DenseTensor<float> outputTensor)
    {
        var results = new List<Mat>();

        // Get span for direct access
        var span = outputTensor.Buffer.Span;

        // Shape: [N, H, W, 1] or [N, H, W]
        int n = outputTensor.Dimensions[0];
        int height = outputTensor.Dimensions[1];
        int width = outputTensor.Dimensions[2];
        // A rank-3 output [N, H, W] is treated as one channel. With rank 4, the last dimension
        // gives the stride between pixels.
        int channels = outputTensor.Dimensions.Length > 3 ? outputTensor.Dimensions[3] : 1;

        int patchSize = height * width * channels;
        int rowSize = width * channels;

        for (int i = 0; i < n; i++)
        {
            var mat = new Mat(height, width, MatType.CV_32FC1);
            var indexer = mat.GetGenericIndexer<float>();

            int patchOffset = i * patchSize;

            for (int y = 0; y < height; y++)
            {
                int rowOffset = patchOffset + y * rowSize;
                for (int x = 0; x < width; x++)
                {
                    int offset = rowOffset + x * channels;
                    // With channels > 1 this first read is overwritten, so only channel index 1 is
                    // kept. A multi-channel output therefore needs at least two channels.
                    float value = span[offset];
                    
                    // If multi-channel, take second channel
                    if (channels > 1)
                        value = span[offset + 1]; // Assuming soft mask is in second channel

                    indexer[y, x] = value;
                }
            }

            results.Add(mat);
        }

        return results;
    }

    /// <summary>
    /// Finds centroids using connected component analysis.
    /// </summary>
    private List<Point> FindCentroids(Mat probabilityMap)
    {
        // Threshold at 0.5
        using (var binary = new Mat())
        {
            // Probabilities strictly above 0.5 become 255 and all others 0. The image is still
            // float, hence the conversion that follows.
            Cv2.Threshold(probabilityMap, binary, 0.5, 255, ThresholdTypes.Binary);

            // Convert to 8-bit
            using (var binary8u = new Mat())
            {
                binary.ConvertTo(binary8u, MatType.CV_8UC1);

                // Connected component analysis
                using var stats = new Mat();
                using var centroids = new Mat();
                using var labels = new Mat();
                // Uses OpenCV's default 8-connectivity. Touching foreground blobs merge into one
                // component, giving one centroid.
                int numComponents = Cv2.ConnectedComponentsWithStats(binary8u, labels, stats, centroids);

                var resultPoints = new List<Point>();

                // Extract centroids (skip background label 0)
                var centroidIndexer = centroids.GetGenericIndexer<double>();
                // Label 0 is the background, so component 1 onward are detections. An
                // all-background map yields an empty list.
                for (int i = 1; i < numComponents; i++)
                {
                    double x = centroidIndexer[i, 0];
                    double y = centroidIndexer[i, 1];
                    
                    // Centroids are truncated rather than rounded. For example, 12.9 becomes 12.
                    resultPoints.Add(new Point((int)x, (int)y));
                }

                return resultPoints;
            }
        }
    }

    public void Dispose()
    {
        _session?.Dispose();
    }
}
