using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace vellefen;

/// <summary>
/// A 32bpp copy of a Bitmap whose pixels are edited in <see cref="Bits"/>; <see cref="Bitmap"/> returns the image with those edits.
/// </summary>
public class EditableBitmap : IDisposable
{
    private readonly Bitmap _bitmap;

    /// <summary>Pixel bytes, B, G, R, A per pixel, <see cref="Stride"/> bytes a row.</summary>
    public byte[] Bits { get; }
    public int Stride { get; }
    public int Width => _bitmap.Width;
    public int Height => _bitmap.Height;

    public EditableBitmap(Bitmap source, PixelFormat format)
    {
        if (Image.GetPixelFormatSize(format) != 32)
            throw new ArgumentException("Only 32bpp pixel formats can be edited.", nameof(format));

        _bitmap = new Bitmap(source.Width, source.Height, format);
        var data = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, format);
        try
        {
            Stride = data.Stride;
            Bits = new byte[Stride * source.Height];
            Marshal.Copy(data.Scan0, Bits, 0, Bits.Length);
        }
        finally
        {
            source.UnlockBits(data);
        }
    }

    /// <summary>The image as <see cref="Bits"/> now hold it.</summary>
    public Bitmap Bitmap
    {
        get
        {
            var data = _bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, _bitmap.PixelFormat);
            try
            {
                for (var y = 0; y < Height; y++)
                    Marshal.Copy(Bits, y * Stride, data.Scan0 + y * data.Stride, Width * 4);
            }
            finally
            {
                _bitmap.UnlockBits(data);
            }
            return _bitmap;
        }
    }

    public void Dispose() => _bitmap.Dispose();
}
