/*
 * Registers the Cloudinary settings and URL builder. When a file size limit is set, it also hooks
 * the controller's transformation event so each image stream is shrunk before upload.
 */
using AdaptiveImages.Configuration;
using AdaptiveImages.Controllers;
using AdaptiveImages.Core;
using AdaptiveImages.Delivery;
using AdaptiveImages.Helpers.ImageProcessing;
using Microsoft.Extensions.DependencyInjection;

namespace AdaptiveImages.Cloudinary;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCloudinary(this IServiceCollection services, ICloudinarySettings settings)
    {
        // The base add-on must already be set up, which AddonSettings.Enabled shows.
        if(!AddonSettings.Enabled)
        {
            throw new AdaptiveImagesException("Cloudinary may not be added, ensure AddAdaptiveImags() has been invoked before AddCloudinary().");
        }
        
        services.AddSingleton(settings);
        services.AddSingleton<IAdaptiveImageUrlBuilder, CloudinaryUrlBuilder>();

        if (settings.MaxFilesizeToCloudinary > 0)
        {
            AdaptiveImagesController.SettingCloudinaryTransformations += async (sender, e) =>
            {
                if (settings == null || settings.MaxFilesizeToCloudinary == 0)
                    return;

                // The limit is given in bytes and converted to kilobytes. The result stream is
                // rewound afterwards so later readers start at its beginning.
                var maxFilesizeKb = settings.MaxFilesizeToCloudinary / 1024;
                e.FinalImageStream = await ReduceToFilesize.Async(e.OriginalImageStream, maxFilesizeKb);
                e.FinalImageStream.Position = 0;
            };
        }

        return services;
    }
}
