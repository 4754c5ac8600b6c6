/*
 * Reads an image file with WPF, converts it to packed 24-bit RGB and passes it to DecodeFromRgb.
 * If that finds nothing, it retries once on a nearest-neighbour 2x enlargement of the top 35% of
 * rows. Any exception, including a WPF load failure, is logged at debug level and becomes null.
 * SafeBarcodeSegment is independent and filters a decoded value down to ASCII letters and digits.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Serilog;
using ZXing;
using ZXing.Common;

namespace beldedor.Services;

/// <summary>
/// 1D/2D 条码识别。图像经 WPF 解码并统一转成 Rgb24 后识别；
/// 原图识别不到时取图像上部 35% 放大 2 倍重试。
/// 识别不到/异常返回 null（按无条码正常处理）。
/// </summary>
public static partial class BarcodeService
{
    public static string? Decode(string imagePath)
    {
        try
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) return null;

            return DecodeFile(imagePath);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "条码识别异常（按无条码处理）: {Path}", imagePath);
            return null;
        }
    }

    /// <summary>WPF 解码单独成方法：缺 WPF 的环境里（JIT 时）异常也落入 Decode 的 catch，按无条码处理。</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string? DecodeFile(string imagePath)
    {
        using var fs = File.OpenRead(imagePath);
        // OnLoad reads the whole image into memory, so it stays usable after the stream is
        // disposed at the end of this method.
        var source = BitmapFrame.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

        // 原图优先
        var rgb = ToRgb24(source, out var width, out var height);
        var text = DecodeFromRgb(rgb, width, height);
        if (text != null) return text;

        // 缩放回退：取上部 35% 行，放大 2 倍后再识别一次
        int cropHeight = (int)(height * 0.35);
        // ToRgb24 packs rows without padding, so rgb.Length / height is the row stride. Example: a
        // 100x200 image gives stride 300 and cropHeight 70, so the crop is 21000 bytes and the
        // retry image is 200x140, or 84000 bytes.
        var cropped = new byte[rgb.Length / height * cropHeight];
        int stride = rgb.Length / height;
        Array.Copy(rgb, 0, cropped, 0, stride * cropHeight);
        return DecodeFromRgb(ScaleRgb(cropped, width, cropHeight, 2), width * 2, cropHeight * 2);
    }

    /// <summary>源格式统一转 Rgb24 像素（下游 R=G=B 灰度时亮度即原像素值）；返回 24bpp 行紧凑缓冲。</summary>
    private static byte[] ToRgb24(BitmapSource source, out int width, out int height)
    {
        // Sources already in Rgb24 are used directly; other formats are converted, so every pixel
        // ends up as three bytes.
        var src = source.Format == PixelFormats.Rgb24
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Rgb24, null, 0);
        width = src.PixelWidth;
        height = src.PixelHeight;
        var pixels = new byte[width * height * 3];
        src.CopyPixels(pixels, width * 3, 0);
        return pixels;
    }

    /// <summary>最近邻放大 k 倍（Rgb24）：条码条被放大，
    /// 模糊边缘阈值化后不再糊成连续色块。</summary>
    private static byte[] ScaleRgb(byte[] src, int w, int h, int k)
    {
        // The output is k*k times the input size, and each source pixel becomes a k-by-k block of
        // identical pixels.
        var dst = new byte[src.Length * k * k];
        int srcStride = w * 3, dstStride = w * k * 3;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int si = y * srcStride + x * 3;
                for (int dy = 0; dy < k; dy++)
                {
                    int di = (y * k + dy) * dstStride + (x * k) * 3;
                    for (int dx = 0; dx < k; dx++)
                    {
                        int o = di + dx * 3;
                        dst[o] = src[si];
                        dst[o + 1] = src[si + 1];
                        dst[o + 2] = src[si + 2];
                    }
                }
            }
        return dst;
    }

    /// <summary>
    /// 条码转安全片段：只保留 ASCII 字母与数字；null 返回空串。
    /// </summary>
    public static string SafeBarcodeSegment(string barcode)
    {
        if (string.IsNullOrEmpty(barcode))
        {
            return barcode ?? "";
        }

        // Keeps only A-Z, a-z and 0-9, so "AB-12 3" becomes "AB123"; an input made only of symbols
        // yields an empty string.
        return new string(barcode.Where(char.IsAsciiLetterOrDigit).ToArray());
    }
}
