using System.Globalization;
using System.Runtime.CompilerServices;
using AdaptiveImages.Core;
using AdaptiveImages.Rendering;

namespace AdaptiveImages.Cloudinary;
/// <summary>
/// Supporting classes and methods for the <c>CloudinaryUrlBuilder</c> class.
/// </summary>
internal static class CloudinaryUrlHelpers
{
    /// <summary>
    /// The mandatory digit before and after the point, plus optional digits after, avoids
    /// scientific notation. For example, 0.5m gives "0.5" and 1m gives "1.0".
    /// </summary>
    private const string DECIMAL_FORMAT = "0.0############################";  // enough precision for even the broadest images

    // Calculates the relative width compared to the original image width
    public static string GetRelativeWidth(this ImageRenderSettings renderSettings, int width) =>
        ToNormalizedDoubleString((decimal)width / renderSettings.Image.Width);

    // Calculates the relative height compared to the original image height
    public static string GetRelativeHeight(this ImageRenderSettings renderSettings, int height) =>
        ToNormalizedDoubleString((decimal)height / renderSettings.Image.Height);

    // Calculates the relative X- and Y-coordinates for the cropping area compared to the original image size
    public static (string, string) GetRelativeCropPoints(this ImageRenderSettings renderSettings)
    {
        // A missing Left or Top counts as 0, which puts the crop at the image edge.
        var relX = renderSettings.Cropping.Left.GetValueOrDefault() / (decimal)renderSettings.Image.Width;
        var relY = renderSettings.Cropping.Top.GetValueOrDefault() / (decimal)renderSettings.Image.Height;

        return (ToNormalizedDoubleString(relX), ToNormalizedDoubleString(relY));
    }

    // Returns the focal point coordinates of the image as normalized strings
    public static (string, string) GetRelativeFocalPoint(this ImageRenderSettings renderSettings)
    {
        // Focal points are already fractions, so they are only formatted. A missing value becomes
        // 0.
        var relX = renderSettings.Image.FocalPointX.GetValueOrDefault();
        var relY = renderSettings.Image.FocalPointY.GetValueOrDefault();

        return (ToNormalizedDoubleString(relX), ToNormalizedDoubleString(relY));
    }

    // Converts decimals to a string without scientific notation and trailing zeroes
    public static string ToNormalizedDoubleString(this decimal value) =>
        value.ToString(DECIMAL_FORMAT, CultureInfo.InvariantCulture);

    // Converts doubles to a string without scientific notation and trailing zeroes
    public static string ToNormalizedDoubleString(this double value) =>
        value.ToString(DECIMAL_FORMAT, CultureInfo.InvariantCulture);
}
