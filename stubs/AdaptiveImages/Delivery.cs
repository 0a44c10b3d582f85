// Stand-in for the image add-on's delivery (AdaptiveImages.Delivery): its own URL builder serves
// images from the site, by provider, id and requested size.
using AdaptiveImages.Rendering;

namespace AdaptiveImages.Delivery;

public interface IAdaptiveImageUrlBuilder
{
    string GetImageUrl(ImageRenderSettings renderSettings);
}

public class DefaultUrlBuilder : IAdaptiveImageUrlBuilder
{
    public string GetImageUrl(ImageRenderSettings renderSettings)
    {
        var image = renderSettings.Image;
        var url = $"/adaptiveimages/{Uri.EscapeDataString(image.Provider ?? "")}/{Uri.EscapeDataString(image.Id ?? "")}";
        return renderSettings.Resized ? $"{url}?width={renderSettings.Dimensions.Width}&height={renderSettings.Dimensions.Height}" : url;
    }
}
