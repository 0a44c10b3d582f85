/*
 * Turns an image's render settings into a Cloudinary delivery URL whose path carries a chain of
 * comma-separated transformation parameters. GetImageUrl collects entries in a fixed order into
 * one list: default parameters, format, quality, progressive flag, crop, gravity, scale and
 * sharpen. An entry that starts with "/" opens a new chained segment. The joined list is then
 * placed after either the resolved Cloudinary provider's base URL or a URL built from the
 * settings. When the settings are disabled, the default builder produces the URL instead.
 */
using AdaptiveImages.Cloudinary.ImageProvider;
using AdaptiveImages.Configuration;
using AdaptiveImages.Core;
using AdaptiveImages.Delivery;
using AdaptiveImages.Helpers;
using AdaptiveImages.Providers;
using AdaptiveImages.Rendering;
using EPiServer.Logging;
using System;
using System.Linq;
using System.Web;
using Path = System.IO.Path;

namespace AdaptiveImages.Cloudinary;

public class CloudinaryUrlBuilder : IAdaptiveImageUrlBuilder
{
    private readonly ICloudinarySettings _settings;

    private readonly ILogger _logger = LogManager.GetLogger(typeof(CloudinaryUrlBuilder));

    public CloudinaryUrlBuilder(ICloudinarySettings settings)
    {
        _settings = settings;

        // A positive file size limit means images may be shrunk before upload. Crop values are
        // therefore written as fractions of the original size, which still hold after shrinking,
        // rather than as pixels.
        if (settings.MaxFilesizeToCloudinary > 0)
            RelativeCropCoordinates = true;
    }

    /// <summary>
    /// Used only when we know that the image is going to be transformed before transfer to cloudinary, and we assume
    /// that the correct coordinates will be give as parameters to CroppedWithRelativeCoordinates() etc. (i.e. never
    /// used in the default editor - just some API possibilities). 
    /// </summary>
    internal bool RelativeCropCoordinates { get; set; }

    public ICloudinarySettings Settings => _settings;

    /// <summary>
    /// Scales the dimensions down, keeping the aspect ratio, until width × height fits within
    /// maxDimensions pixels; smaller images come back unchanged. For 4000×3000 with a 10,000,000
    /// limit, the aspect is 1.333, the width is floor(√13,333,333) = 3651 and the height is
    /// floor(3651 / 1.333) = 2738, giving 9,996,438 pixels. Truncating both values keeps the
    /// product within the limit.
    /// </summary>
    internal static Tuple<int, int> GetValidMaxDimensions(int originalWidth, int originalHeight, int maxDimensions)
    {
        var imagePixels = originalWidth * originalHeight;
        double originalAspect = (double)originalWidth / originalHeight;

        if (imagePixels > maxDimensions)
        {
            int newWidth = (int)Math.Sqrt(maxDimensions * originalAspect);
            int newHeight = (int)(newWidth / originalAspect);
            return new Tuple<int, int>(newWidth, newHeight);
        }

        return new Tuple<int, int>(originalWidth, originalHeight);
    }

    private static readonly DefaultUrlBuilder _defaultUrlBuilder = new();

    public virtual string GetImageUrl(ImageRenderSettings renderSettings)
    {
        // When disabled, the built-in default builder produces the URL, and a warning is logged on
        // every call.
        if (!Settings.Enabled)
        {
            _logger.Warning("Cloudinary disabled through settings, falling back to default URL builder");
            return _defaultUrlBuilder.GetImageUrl(renderSettings);
        }

        // An image without an id yields an empty URL. This is checked before the provider, so such
        // images never throw.
        if (string.IsNullOrWhiteSpace(renderSettings.Image.Id))
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(renderSettings.Image.Provider))
        {
            throw new ArgumentException("No image provider specified");
        }

        // MaxDimensions is in megapixels, so a setting of 25 allows 25,000,000 pixels.
        var maxPixelsAllowed = Settings.MaxDimensions * 1_000_000;

        var extraParameters = new System.Collections.Generic.List<string>();
        var defaultTransformationParameters = Settings.DefaultParameters;
        // Default parameters arrive as one comma-separated string and are trimmed and lowercased,
        // so " Q_80, F_Auto" becomes "q_80" and "f_auto".
        if (!string.IsNullOrWhiteSpace(defaultTransformationParameters))
            extraParameters.AddRange(defaultTransformationParameters.Split(',').Select(s => s.Trim().ToLower()));

        var isJPEG = (renderSettings.Image.Filename?.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ??
                     false) || (renderSettings.Image.Filename?.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ??
                     false);

        // For non-JPEG files with transparency preservation on, f_auto is added when there are no
        // defaults; otherwise fl_preserve_transparency is appended after them. A missing filename
        // counts as non-JPEG.
        if (Settings.PreserveTransparency && !isJPEG)
        {
            if (extraParameters.Any())
                extraParameters.Add("fl_preserve_transparency");
            else
                extraParameters.Add("f_auto");
        }

        // Thumbnails should have a default quality if it's not given
        if (renderSettings.Thumbnail && !renderSettings.Quality.HasValue)
            renderSettings.Quality = 85;

        // Quality outside 0–100 falls back to "auto", so 150 gives q_auto. A thumbnail without a
        // quality gets q_85 from the step above, which also stores 85 on the caller's settings
        // object.
        var qualityValue = renderSettings.Quality.HasValue && renderSettings.Quality >= 0 && renderSettings.Quality <= 100 
            ? renderSettings.Quality.Value.ToString() 
            : "auto";

        extraParameters.Add($"q_{qualityValue}");

        // Each of the three progressive options maps to one fl_progressive flag; any other value
        // adds nothing.
        switch (renderSettings.ProgressiveRendering)
        {
            case ProgressiveRenderingOption.Auto:
                extraParameters.Add("fl_progressive:none");
                break;
            case ProgressiveRenderingOption.Progressive:
                extraParameters.Add("fl_progressive");
                break;
            case ProgressiveRenderingOption.ProgressiveSteep:
                extraParameters.Add("fl_progressive:steep");
                break;
        }

        if (renderSettings.Cropped)
        {
            // A zero crop width or height is filled in by moving the right or bottom edge to the
            // image's edge before the size is written.
            if (renderSettings.Cropping.Width == 0)
            {
                renderSettings.Cropping.Right = renderSettings.Image.Width;
            }
            if (renderSettings.Cropping.Height == 0)
            {
                renderSettings.Cropping.Bottom = renderSettings.Image.Height;
            }
            // The leading slash starts a new transformation segment for the crop. With relative
            // coordinates, a 500-pixel crop of a 2000-pixel-wide image is written as w_0.25.
            extraParameters.Add($"/w_{(RelativeCropCoordinates ? renderSettings.GetRelativeWidth(renderSettings.Cropping.Width) : renderSettings.Cropping.Width)}");
            extraParameters.Add($"h_{(RelativeCropCoordinates ? renderSettings.GetRelativeHeight(renderSettings.Cropping.Height) : renderSettings.Cropping.Height)}");

            var isLarger = renderSettings.Cropping.Width > renderSettings.Image.Width || renderSettings.Cropping.Height > renderSettings.Image.Height;
            var shouldScale = renderSettings.Cropped && (renderSettings.Cropping.Width * renderSettings.Cropping.Height) > maxPixelsAllowed;

            // Crops over the pixel limit use c_crop. Explicit coordinates use c_crop unless the
            // crop exceeds the image, in which case they use c_fill. Crops without coordinates use
            // c_fill.
            var cropMode = shouldScale ? "c_crop" : (renderSettings.Cropping.ExplicitCoordinates ? (isLarger ? "c_fill" : "c_crop") : "c_fill");

            // Explicit coordinates set the crop's top-left corner. Without them, gravity picks the
            // region: the image's focal point when one is set, and Cloudinary's automatic
            // detection otherwise.
            if (renderSettings.Cropping.ExplicitCoordinates)
            {
                if (RelativeCropCoordinates)
                {
                    var (relX, relY) = renderSettings.GetRelativeCropPoints();
                    extraParameters.Add($"x_{relX}");
                    extraParameters.Add($"y_{relY}");
                }
                else
                {
                    extraParameters.Add($"x_{renderSettings.Cropping.Left}");
                    extraParameters.Add($"y_{renderSettings.Cropping.Top}");
                }

                extraParameters.Add(cropMode);
            }
            else
            {
                extraParameters.Add(cropMode);

                if (renderSettings.Image.HasFocalPoint())
                {
                    var (relX, relY) = renderSettings.GetRelativeFocalPoint();
                    extraParameters.Add($"g_xy_center,x_{relX},y_{relY}");
                }
                else
                {
                    extraParameters.Add("g_auto");
                }
            }
        }

        // This uses the crop size even when the image is not cropped, so an oversized crop area
        // alone forces the scaling step below.
        var isLargerThanMaxDimensions = (renderSettings.Cropping.Width * renderSettings.Cropping.Height) > maxPixelsAllowed;

        if (renderSettings.Resized || isLargerThanMaxDimensions)
        {
            // Cloudinary has an image pixel limit based on the subscription tier
            // If the image is larger, we resize it proportionally but never exceeding the target width
            var (maxWidth, maxHeight) = GetValidMaxDimensions(renderSettings.Dimensions.Width, renderSettings.Dimensions.Height, maxPixelsAllowed);

            // Math.Min keeps the output within both the requested size and the pixel limit;
            // c_scale then resizes without further cropping.
            var targetWidth = Math.Min(renderSettings.Dimensions.Width, maxWidth);
            var targetHeight = Math.Min(renderSettings.Dimensions.Height, maxHeight);

            extraParameters.Add($"/w_{targetWidth},h_{targetHeight}");
            extraParameters.Add("c_scale");
        }

        if (renderSettings.Thumbnail)
        {
            // For thumbnails, sharpening runs as its own final segment.
            extraParameters.Add("/e_sharpen");
        }

        // imageName is a readable name added after the id: the filename lowercased with spaces
        // turned into hyphens, kept only when it has an extension.
        string imageName = null;
        if (renderSettings.Image.Filename != null)
        {
            var fileExtension = Path.GetExtension(renderSettings.Image.Filename);
            if (fileExtension != null && !string.IsNullOrWhiteSpace(fileExtension))
                imageName = renderSettings.Image.Filename.Replace(" ", "-").ToLower();
        }

        var escapedFilename = Path.HasExtension(imageName) ? Uri.EscapeDataString(imageName).Trim() : "";
        var encodedProviderName = HttpUtility.UrlEncode(renderSettings.Image.Provider);

        var provider = ImageProviderFactory.Instance.Resolve(renderSettings.Image.Provider);

        // The name is dropped when the filename lacks an extension or when the id already ends
        // with the filename's stem. For example, an id "folder/photo" with the filename
        // "photo.jpg" gets no suffix.
        imageName = !Path.HasExtension(renderSettings.Image.Filename) || renderSettings.Image.Id.EndsWith(Path.GetFileNameWithoutExtension(renderSettings?.Image?.Filename) ?? "")
            ? null
            : escapedFilename;


        // Ensure extension does not reflect source file extension unless supported
        if (Path.HasExtension(imageName))
            imageName = Path.GetFileNameWithoutExtension(imageName) + GetDerivativeFileExtension(Path.GetExtension(imageName));

        // Joining with commas and then removing commas before slashes turns ["q_auto", "/w_200",
        // "h_100"] into "q_auto/w_200,h_100".
        var transformationsStr = string.Join(",", extraParameters).Replace(",/", "/");
        string resultUrl;

        // In the case of Cloudinary we can use cname (custom host name for primary URL to images) if it exists,
        // so we can't generate the URL directly in this case
        if (provider is CloudinaryImageProvider cloudinaryProvider)
        {
            // The Cloudinary provider supplies the base URL, which may use a custom host name. The
            // whole id is escaped as one path part, so any slashes in it are encoded.
            resultUrl = cloudinaryProvider.GetResourceUrl(null).AppendTrailingSlash()
                + transformationsStr.AppendTrailingSlash() + Uri.EscapeDataString(renderSettings?.Image?.Id ?? "");

            // When there is a readable name, the /image/upload path is rewritten to /images so the
            // name can follow the id.
            if (!string.IsNullOrWhiteSpace(imageName))
                resultUrl = resultUrl.Replace("/image/upload", "/images").AppendTrailingSlash() + imageName;
        }
        else
        {
            // Other providers get a URL built from the configured host and cloud name, with the
            // optional folder prefix and the URL-encoded provider name placed before the id.
            resultUrl =
                $"https://{Settings.HostName}/{Settings.CloudName}/image/upload/{transformationsStr}/{(!string.IsNullOrWhiteSpace(Settings.FolderPrefix) ? Settings.FolderPrefix + "/" : "")}{encodedProviderName}/{renderSettings?.Image.Id}";

            if (!string.IsNullOrWhiteSpace(imageName))
                resultUrl = resultUrl.AppendTrailingSlash() + imageName;
        }

        // Lowercasing applies to the whole URL, including the id and the readable name.
        if (Settings.LowerCaseUrls)
            resultUrl = resultUrl.ToLower();

        return resultUrl;
    }

    /// <summary>
    /// Picks the extension for the readable name. .jpg, .webp, .png and .gif are kept as given.
    /// .psd, .eps, .tif, .tiff and .ai become .png when transparency is preserved. Anything else,
    /// including .jpeg, becomes .jpg.
    /// </summary>
    private string GetDerivativeFileExtension(string originalExtension)
    {
        var preserveExtensions = new[]
        {
            ".jpg", ".webp", ".png", ".gif"
        };

        // If its a common web file type, just return original extension, those are 
        // supported by Cloudinary and by Optimizely's native URL builder
        if (preserveExtensions.Contains(originalExtension, StringComparer.OrdinalIgnoreCase))
            return originalExtension ?? string.Empty;

        var transparentExtensions = new[] { ".psd", ".eps", ".tif", ".tiff", ".ai" };

        return Settings.PreserveTransparency && transparentExtensions.Contains(originalExtension, StringComparer.OrdinalIgnoreCase)
            ? ".png"
            : ".jpg";
    }
}
