// Stand-in for the image add-on's controller (AdaptiveImages.Controllers): the part that hands an
// original image to Cloudinary, letting handlers of SettingCloudinaryTransformations replace it.
namespace AdaptiveImages.Controllers;

public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);

public class CloudinaryTransformationsEventArgs(Stream originalImageStream) : EventArgs
{
    public Stream OriginalImageStream { get; } = originalImageStream;
    public Stream FinalImageStream { get; set; }
}

public class AdaptiveImagesController
{
    public static event AsyncEventHandler<CloudinaryTransformationsEventArgs> SettingCloudinaryTransformations;

    /// <summary>
    /// The image that Cloudinary gets for an original: what the handlers made of it, else the original
    /// </summary>
    public async Task<Stream> OriginalForCloudinaryAsync(Stream original)
    {
        var e = new CloudinaryTransformationsEventArgs(original);
        foreach (var handler in SettingCloudinaryTransformations?.GetInvocationList() ?? [])
        {
            await ((AsyncEventHandler<CloudinaryTransformationsEventArgs>)handler)(this, e);
        }

        return e.FinalImageStream ?? original;
    }
}
