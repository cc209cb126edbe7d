using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JALLAVAN.Revit;

/// Resamples a texture to power-of-two sides, at most Largest, so the
/// engine accepts it.
public static class RevitTexture
{
    private const int Largest = 4096;

    public static void Write(string source, string target)
    {
        var frame = BitmapFrame.Create(new Uri(source), BitmapCreateOptions.IgnoreImageCache,
            BitmapCacheOption.OnLoad);
        // Four bytes per pixel lets the loops below index every channel the same way.
        BitmapSource image = frame.Format == PixelFormats.Bgra32
            ? frame
            : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        var sourceWidth = image.PixelWidth;
        var sourceHeight = image.PixelHeight;
        var src = new byte[sourceWidth * sourceHeight * 4];
        image.CopyPixels(src, sourceWidth * 4, 0);

        // An edge that exactly repeats the one it joins comes from a tiling
        // source: drop it before resampling, so the resample spreads the
        // real data rather than doubling one column of it.
        var seamless = sourceWidth > 2 && sourceHeight > 2 && RepeatsFirst(src, sourceWidth, sourceHeight);
        int width = seamless ? sourceWidth - 1 : sourceWidth, height = seamless ? sourceHeight - 1 : sourceHeight;
        var w = Power(width);
        var h = Power(height);
        // The file is copied byte for byte, so the target keeps the source's format rather than
        // becoming PNG.
        if (!seamless && w == sourceWidth && sourceHeight == h)
        {
            // Already loadable: keep the file as-is.
            File.Copy(source, target, overwrite: true);
            return;
        }

        // Bilinear with wrap-around at the edges, so the result still tiles.
        var scaled = new byte[w * h * 4];
        for (var yOut = 0; yOut < h; yOut++)
        {
            // Output pixel centres are mapped onto input ones. With height 3 and h 4, row 0
            // samples at -0.125, so y0 = -1 wraps to row 2 with weight 0.125 and row 0 gets 0.875.
            var vIn = (yOut + 0.5) * height / h - 0.5;
            var y0 = (int)Math.Floor(vIn);
            var fy = vIn - y0;
            // Rows step by sourceWidth rather than width, because the dropped seam column is still
            // in the buffer.
            var r0 = Wrap(y0, height) * sourceWidth;
            var r1 = Wrap(y0 + 1, height) * sourceWidth;
            for (var xOut = 0; xOut < w; xOut++)
            {
                var uIn = (xOut + 0.5) * width / w - 0.5;
                var x0 = (int)Math.Floor(uIn);
                var fx = uIn - x0;
                var c0 = Wrap(x0, width);
                var c1 = Wrap(x0 + 1, width);
                var o = (yOut * w + xOut) * 4;
                for (var ch = 0; ch < 4; ch++)
                {
                    var v = (1 - fy) * ((1 - fx) * src[(r0 + c0) * 4 + ch] + fx * src[(r0 + c1) * 4 + ch])
                        + fy * ((1 - fx) * src[(r1 + c0) * 4 + ch] + fx * src[(r1 + c1) * 4 + ch]);
                    scaled[o + ch] = (byte)Math.Clamp(Math.Round(v), 0, 255);
                }
            }
        }

        // PNG keeps the alpha channel.
        var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null,
            scaled, w * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(target);
        encoder.Save(stream);
    }

    /// <summary>
    /// Returns the smallest power of two at or above size, capped at Largest: 1000 gives 1024, 5000
    /// gives 4096, and 0 or 1 gives 1.
    /// </summary>
    public static int Power(int size)
    {
        var power = 1;
        while (power < size && power < Largest) power *= 2;
        return power;
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so the added period maps -1 to period - 1.
    /// </summary>
    private static int Wrap(int value, int period) => ((value % period) + period) % period;

    /// True when the first row and column are the last row and column, bit
    /// for bit — the signature of a texture taken from a tiling source.
    private static bool RepeatsFirst(byte[] pixels, int width, int height)
    {
        var stride = width * 4;
        // Compares the whole first row with the last row, then the first pixel of each row with
        // its last pixel.
        for (var x = 0; x < stride; x++)
            if (pixels[x] != pixels[(height - 1) * stride + x]) return false;
        for (var y = 0; y < height; y++)
            for (var channel = 0; channel < 4; channel++)
                if (pixels[y * stride + channel] != pixels[y * stride + (width - 1) * 4 + channel]) return false;
        return true;
    }
}
