// Stand-in for the image add-on's image processing (AdaptiveImages.Helpers.ImageProcessing), done with SkiaSharp.
using SkiaSharp;

namespace AdaptiveImages.Helpers.ImageProcessing;

public static class ReduceToFilesize
{
    private const int LowestQuality = 10;

    /// <summary>
    /// Re-encodes an image as JPEG, first lowering the quality, then the size, until it is at most maxKb kilobytes;
    /// the stream returned is positioned after what was written
    /// </summary>
    public static Task<Stream> Async(Stream image, int maxKb) => Task.Run<Stream>(() =>
    {
        using var original = SKData.Create(image);
        var bitmap = SKBitmap.Decode(original) ?? throw new ArgumentException("Not an image", nameof(image));
        var quality = 90;
        while (true)
        {
            using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, quality);
            if (data.Size <= maxKb * 1024L || (quality == LowestQuality && bitmap.Width == 1 && bitmap.Height == 1))
            {
                bitmap.Dispose();
                var result = new MemoryStream();
                data.SaveTo(result);
                return result;
            }

            if (quality > LowestQuality)
            {
                quality = Math.Max(LowestQuality, quality - 20);
                continue;
            }

            var smaller = bitmap.Resize(new SKImageInfo(Math.Max(1, bitmap.Width * 3 / 4), Math.Max(1, bitmap.Height * 3 / 4)), new SKSamplingOptions(SKFilterMode.Linear));
            bitmap.Dispose();
            bitmap = smaller;
        }
    });
}
