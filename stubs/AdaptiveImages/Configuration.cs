// Stand-in for the image add-on's configuration (AdaptiveImages.Configuration): its settings and its
// registration, which the Cloudinary registration builds on.
using AdaptiveImages.Delivery;
using Microsoft.Extensions.DependencyInjection;

namespace AdaptiveImages.Configuration;

public interface IAddonSettings
{
    int MaxSearchResultSize { get; }
}

public class AddonSettings : IAddonSettings
{
    /// <summary>
    /// Set once the add-on is registered
    /// </summary>
    public static bool Enabled { get; set; }

    public int MaxSearchResultSize { get; set; } = 50;
}

public static class AdaptiveImagesServiceCollectionExtensions
{
    public static IServiceCollection AddAdaptiveImages(this IServiceCollection services)
    {
        AddonSettings.Enabled = true;
        return services
            .AddSingleton<IAddonSettings>(new AddonSettings())
            .AddSingleton<IAdaptiveImageUrlBuilder, DefaultUrlBuilder>();
    }
}
