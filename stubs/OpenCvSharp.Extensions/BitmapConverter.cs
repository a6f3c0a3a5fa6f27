// Stand-in for the OpenCvSharp4.Extensions package (not served here): BitmapConverter copies pixels
// between OpenCvSharp's Mat and System.Drawing's Bitmap, for 8-bit grey, BGR and BGRA images.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions;

public static class BitmapConverter
{
    /// <summary>Copies an 8-bit Mat into a new Bitmap: 1 channel as 8bpp grey, 3 as 24bpp, 4 as 32bpp ARGB.</summary>
    public static Bitmap ToBitmap(this Mat src)
    {
        if (src.Depth() != MatType.CV_8U)
            throw new ArgumentException("Only 8-bit images can be converted to a Bitmap.", nameof(src));

        var format = src.Channels() switch
        {
            1 => PixelFormat.Format8bppIndexed,
            3 => PixelFormat.Format24bppRgb,
            4 => PixelFormat.Format32bppArgb,
            _ => throw new ArgumentException("Only 1, 3 or 4 channel images can be converted to a Bitmap.", nameof(src)),
        };
        var bitmap = new Bitmap(src.Width, src.Height, format);
        if (format == PixelFormat.Format8bppIndexed)
        {
            var palette = bitmap.Palette;
            for (var i = 0; i < 256; i++)
                palette.Entries[i] = Color.FromArgb(i, i, i);
            bitmap.Palette = palette;
        }
        Copy(bitmap, src, ImageLockMode.WriteOnly);
        return bitmap;
    }

    /// <summary>Copies a Bitmap into a new Mat: 8bpp as 1 channel, 24bpp as BGR, 32bpp as BGRA.</summary>
    public static Mat ToMat(Bitmap src)
    {
        var type = src.PixelFormat switch
        {
            PixelFormat.Format8bppIndexed => MatType.CV_8UC1,
            PixelFormat.Format24bppRgb => MatType.CV_8UC3,
            PixelFormat.Format32bppArgb or PixelFormat.Format32bppRgb or PixelFormat.Format32bppPArgb => MatType.CV_8UC4,
            _ => throw new ArgumentException($"Pixel format {src.PixelFormat} is not supported.", nameof(src)),
        };
        var mat = new Mat(src.Height, src.Width, type);
        Copy(src, mat, ImageLockMode.ReadOnly);
        return mat;
    }

    /// <summary>Copies rows between the bitmap and the Mat, in the direction that the lock mode gives.</summary>
    private static void Copy(Bitmap bitmap, Mat mat, ImageLockMode mode)
    {
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), mode, bitmap.PixelFormat);
        try
        {
            var rowBytes = mat.Width * mat.Channels();
            var row = new byte[rowBytes];
            for (var y = 0; y < mat.Height; y++)
            {
                var bitmapRow = data.Scan0 + y * data.Stride;
                var matRow = mat.Ptr(y);
                if (mode == ImageLockMode.ReadOnly)
                {
                    Marshal.Copy(bitmapRow, row, 0, rowBytes);
                    Marshal.Copy(row, 0, matRow, rowBytes);
                }
                else
                {
                    Marshal.Copy(matRow, row, 0, rowBytes);
                    Marshal.Copy(row, 0, bitmapRow, rowBytes);
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
