using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace vellefen;

/// <summary>
/// Splits microscopy images into overlapping <see cref="PatchSize"/> tiles with a <see cref="PatchStep"/>
/// stride, and reassembles per-patch outputs by weighted averaging across the overlaps.
///
/// Patch positions are computed per axis:
///   - stride = step
///   - last position = dimension - patchSize (at least 0)
///   - positions increase by the stride and are clamped to the last position
/// </summary>
public class PatchProcessor
{
    private int imgWidth;
    private int imgHeight;

    public void UpdateImageSize(int height, int width)
    {
        if (height <= 0 || width <= 0)
            throw new System.ArgumentException("Image dimensions must be positive.");

        // Recalculate patch positions if image size has changed
        if (height == imgHeight && width == imgWidth)
        {
            return;
        }
        imgHeight = height;
        imgWidth = width;

        // Recalculate patch positions
        RecalculatePatchPositions();
    }

    private void RecalculatePatchPositions()
    {
        patchPositions.Clear();

        var xPositions = CalculateAxisPositions(imgWidth);
        var yPositions = CalculateAxisPositions(imgHeight);

        foreach (int y in yPositions)
        {
            foreach (int x in xPositions)
            {
                patchPositions.Add((x, y));
            }
        }
    }

    /// <summary>
    /// Example with PatchSize 256 and PatchStep 192: width 600 gives lastStart 344 and positions 0,
    /// 192, 344, so the final tile ends exactly at the right edge and tiles overlap by at least 64
    /// pixels.
    /// </summary>
    private static List<int> CalculateAxisPositions(int dimension)
    {
        var positions = new List<int>();
        // For images smaller than PatchSize this is 0, but the Rect in ExtractPatches still spans
        // PatchSize, so such images cannot be tiled.
        int lastStart = System.Math.Max(0, dimension - PatchSize);

        for (int pos = 0; pos < dimension; pos += PatchStep)
        {
            int clampedStart = System.Math.Min(pos, lastStart);
            positions.Add(clampedStart);

            // Stops once the next stride would start at or past the edge, so the clamped last
            // position is added only once rather than repeated.
            if (pos + PatchStep >= dimension)
            {
                break;
            }
        }

        // Only reached when dimension is zero or less, which UpdateImageSize rejects; it keeps at
        // least one tile per axis.
        if (positions.Count == 0)
        {
            positions.Add(0);
        }

        return positions;
    }

    public List<Mat> ExtractPatches(Mat image)
    {
        UpdateImageSize(image.Rows, image.Cols);
        var result = new List<Mat>(patchPositions.Count);

        // Patches come out row by row, top to bottom, and MergePatches relies on that same order
        // to put each result back.
        foreach(var (x,y) in patchPositions)
        {
            // The Mat constructor makes a shallow copy of the ROI. That's fine, since we're not modifying the patch data.
            Mat patch = new Mat(image, new Rect(x, y, PatchSize, PatchSize));
            result.Add(patch);
        }
        return result;
    }

    public Mat MergePatches(List<Mat> patches, int imageHeight, int imageWidth)
    {
        if(patches == null || patches.Count == 0)
            throw new System.ArgumentException("At least one patch is required to merge results.");

        UpdateImageSize(imageHeight, imageWidth);
        // Results must be given in the order ExtractPatches produced for the same image size; they
        // are matched by index only.
        if (patchPositions.Count != patches.Count)
        {
            throw new System.InvalidOperationException("Patch position count does not match patch data count.");
        }

        // Every patch is assumed to have the channel count of the first one and to be PatchSize
        // square.
        int channels = patches[0].Channels();
        MatType type = MatType.MakeType(MatType.CV_32F,channels);
        var accumImage = new Mat(imageHeight, imageWidth, type, Scalar.All(0));
        var totalWeight = new Mat(imageHeight, imageWidth, type, Scalar.All(0));

        using var weight = CreatePatchWeights(channels);

        for (int k = 0; k < patches.Count; k++)
        {
            var (x, y) = patchPositions[k];
            var roi = new Rect(x, y, PatchSize, PatchSize);

            using var weightedResult = new Mat();
            // Patch and weight must share size, channel count and depth, or the OpenCV call fails.
            Cv2.Multiply(patches[k], weight, weightedResult);

            // Add the weighted patch to the accumulated image
            using (var accumRoi = new Mat(accumImage,roi))
            {
                Cv2.Add(accumRoi, weightedResult, accumRoi);
            }
            // Accumulate the weights for normalization
            using (var weightRoi = new Mat(totalWeight, roi))
            {
                Cv2.Add(weightRoi, weight, weightRoi);
            }
        }

        // Normalize the result by dividing by the total weight
        // Clamp denominator to a small minimum to avoid producing Inf/NaN in regions with zero weight.
        using (var epsilon = new Mat(totalWeight.Size(), totalWeight.Type(), Scalar.All(1e-6)))
        {
            Cv2.Max(totalWeight, epsilon, totalWeight);
        }
        Cv2.Divide(accumImage, totalWeight, accumImage);
        // The output is rescaled per channel to 0..1, so the absolute values of the model outputs
        // are not kept.
        NormalizeChannels(accumImage, 0.0f, 1.0f);

        return accumImage;
    }

    /// <summary>
    /// Weights form a pyramid: 129 at the centre (128,128), dropping by 1 per ring to 1 at the
    /// outer ring, so overlapping tiles favour pixels far from their own edges.
    /// </summary>
    private static Mat CreatePatchWeights(int channels)
    {
        // Center patch gets max weight
        var weights = new Mat(PatchSize, PatchSize, MatType.CV_32FC1, Scalar.All(0));
        const int centerX = PatchSize / 2;
        const int centerY = PatchSize / 2;

        // Linear weight function based on infinity-norm
        Mat.Indexer<float> idx = weights.GetGenericIndexer<float>();
        for (int x = 0; x < PatchSize; x++)
        {
            for (int y = 0; y < PatchSize; y++)
            {
                int maxDist = System.Math.Max(System.Math.Abs(x - centerX), System.Math.Abs(y - centerY));
                float w = centerX - maxDist + 1;
                // Cannot occur for PatchSize 256, where maxDist is at most 128; it keeps the
                // weight positive for any size.
                if (w <= 0.0f)
                    w = 1;
                idx[x, y] = w;
            }
        }

        if (channels == 1)
        {
            return weights;
        }

        var channelsArr = new Mat[channels];
        for (int c = 0; c < channels; c++)
        {
            channelsArr[c] = weights;
        }

        // Merge the channels into a single multi-channel Mat
        var multiChannelWeights = new Mat();
        Cv2.Merge(channelsArr, multiChannelWeights);
        // Merge copies the data, so the single-channel source can be released here.
        weights.Dispose();
        return multiChannelWeights;
    }

    private static void NormalizeChannels(Mat mat, float dstMin, float dstMax)
    {
        // Split into channels
        Mat[] channels = Cv2.Split(mat);
        try
        {
            foreach (var channel in channels)
            {
                NormalizeChannel(channel, dstMin, dstMax);
            }

            // Merge back into the original Mat
            Cv2.Merge(channels, mat);
        }
        finally
        {
            foreach (var channel in channels)
            {
                channel.Dispose();
            }
        }
    }

    private static void NormalizeChannel(Mat channel, float dstMin, float dstMax)
    {
        // Find min and max values
        Cv2.MinMaxLoc(channel, out double minVal, out double maxVal);

        // Skip flat channels (produces NaN/Inf from division by zero range)
        if (System.Math.Abs(maxVal - minVal) < 1e-6)
        {
            channel.SetTo(dstMin);
            return;
        }

        // Scale the channel linearly to the [dstMin, dstMax] range
        double scale = (dstMax - dstMin) / (maxVal - minVal);
        double offset = dstMin - minVal * scale;
        // Example: min 2, max 6 to 0..1 gives scale 0.25 and offset -0.5, so 2 becomes 0 and 6
        // becomes 1.
        channel.ConvertTo(channel, channel.Type(), alpha: scale, beta: offset);
    }

    private readonly List<(int x, int y)> patchPositions = new();
    public const int PatchSize = 256;
    public const int PatchStep = 192;

}
