using ZXing;
using ZXing.Common;

namespace beldedor.Services;

public static partial class BarcodeService
{
    /// <summary>Rgb24 行紧凑像素（stride = width×3）识别 1D/2D 条码；识别不到返回 null。</summary>
    private static string? DecodeFromRgb(byte[] rgb, int width, int height)
    {
        // A new reader per call, so decoding shares no state between calls or threads.
        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions { TryHarder = true },
        };
        var result = reader.Decode(new RGBLuminanceSource(rgb, width, height, RGBLuminanceSource.BitmapFormat.RGB24));
        // An empty decoded text counts as no barcode.
        return string.IsNullOrEmpty(result?.Text) ? null : result.Text;
    }
}
