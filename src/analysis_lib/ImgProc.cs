using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using OpenCvSharp.XImgProc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace vellefen;

/// <summary>
/// Runs the tube segmentation model on an image and thins the resulting mask to centre lines.
/// </summary>
public class ImgProc
{
    private readonly string _workDir;
    private InferenceSession? _session;
    private string? _sessionModelPath;

    /// <param name="workDir">Folder that relative output paths are written to.</param>
    public ImgProc(string workDir)
    {
        _workDir = workDir ?? string.Empty;
    }

    /// <summary>
    /// Runs the model on the image (float32 NHWC [1,H,W,3], RGB / 255) and writes, at the source's size,
    /// a PNG whose green channel is the vessel mask (model output 0..1 scaled to 0..255).
    /// </summary>
    public void Infer(string modelPath, string imagePath, string outputImagePath)
    {
        using var source = Cv2.ImRead(imagePath, ImreadModes.Color);
        if (source.Empty())
            throw new FileNotFoundException($"Image file not found or is empty: {imagePath}");

        var session = GetSession(modelPath);
        int height = source.Rows, width = source.Cols;
        var input = new DenseTensor<float>(new[] { 1, height, width, 3 });
        var span = input.Buffer.Span;
        source.GetArray(out Vec3b[] pixels);
        for (var i = 0; i < pixels.Length; i++)
        {
            span[i * 3] = pixels[i].Item2 / 255f;
            span[i * 3 + 1] = pixels[i].Item1 / 255f;
            span[i * 3 + 2] = pixels[i].Item0 / 255f;
        }

        var inputs = new List<NamedOnnxValue> { NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.First(), input) };
        using var results = session.Run(inputs);
        var output = results.First().AsTensor<float>();
        int outHeight = output.Dimensions[1], outWidth = output.Dimensions[2];
        var channels = output.Dimensions.Length > 3 ? output.Dimensions[3] : 1;
        var values = output.ToArray();

        var maskPixels = new byte[outHeight * outWidth];
        for (var i = 0; i < maskPixels.Length; i++)
        {
            maskPixels[i] = (byte)Math.Clamp(values[i * channels] * 255f, 0f, 255f);
        }
        using var mask = new Mat(outHeight, outWidth, MatType.CV_8UC1);
        mask.SetArray(maskPixels);
        if (outHeight != height || outWidth != width)
            Cv2.Resize(mask, mask, new Size(width, height), 0, 0, InterpolationFlags.Linear);

        using var zeros = new Mat(height, width, MatType.CV_8UC1, Scalar.All(0));
        using var inferred = new Mat();
        Cv2.Merge(new[] { zeros, mask, zeros }, inferred);
        Cv2.ImWrite(Path.IsPathRooted(outputImagePath) ? outputImagePath : Path.Combine(_workDir, outputImagePath), inferred);
    }

    /// <summary>Thins a 0/255 mask to one-pixel-wide, 8-connected centre lines (Zhang-Suen).</summary>
    public Mat Skeleton(Mat binary)
    {
        var skeleton = new Mat();
        CvXImgProc.Thinning(binary, skeleton, ThinningTypes.ZHANGSUEN);
        return skeleton;
    }

    private InferenceSession GetSession(string modelPath)
    {
        if (!File.Exists(modelPath))
            throw new FileNotFoundException($"Model file not found: {modelPath}");

        if (_session == null || _sessionModelPath != modelPath)
        {
            _session?.Dispose();
            _session = new InferenceSession(modelPath);
            _sessionModelPath = modelPath;
        }
        return _session;
    }
}
