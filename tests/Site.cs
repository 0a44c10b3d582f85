/*
 * Wires the plug-in for a test as a site would: CMS services, AddAdaptiveImages, AddCloudinary,
 * the built container handed to the service locator, and a provider registered with
 * ImageProviderFactory. Start first resets the static state an earlier test left behind. That
 * shared static state is why parallel runs are disabled for the assembly.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using AdaptiveImages.Cloudinary.ImageProvider;
using AdaptiveImages.Configuration;
using AdaptiveImages.Controllers;
using AdaptiveImages.Providers;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdaptiveImages.Cloudinary.Tests;

/// <summary>
/// Joins the plug-in as a site does: the CMS, AddAdaptiveImages, AddCloudinary, the container handed to the
/// service locator, and a provider on a cloud of its own, registered, with its API host on a loopback port.
/// </summary>
internal static class Site
{
    /// <summary>
    /// Only ever incremented, so every Start gets a new cloud name: cloud1, cloud2 and so on.
    /// </summary>
    private static int _clouds;

    /// <summary>
    /// Picked once, so every provider in the run points at the same loopback port.
    /// </summary>
    public static readonly string ApiHost = "http://127.0.0.1:" + FreePort();

    public static IServiceProvider Container { get; private set; }

    public static string CloudName { get; private set; }

    public static CloudinaryImageProvider Start(CloudinarySettings settings = null, string rootFolder = null, bool uploadsEnabled = true)
    {
        AddonSettings.Enabled = false;
        ServiceLocator.SetServiceProvider(null);
        // The controller's private static field is set back to null by reflection, so a value set
        // in an earlier test is not carried over.
        typeof(AdaptiveImagesController).GetField(nameof(AdaptiveImagesController.SettingCloudinaryTransformations), BindingFlags.Static | BindingFlags.NonPublic)
            .SetValue(null, null);

        Container = new ServiceCollection().AddCms().AddAdaptiveImages().AddCloudinary(settings ?? new CloudinarySettings { Enabled = true })
            .BuildServiceProvider();
        // Set only after the build, because Injected<T> reads ServiceLocator.Current and throws
        // while it is null.
        ServiceLocator.SetServiceProvider(Container);
        CloudName = "cloud" + ++_clouds;
        var provider = new CloudinaryImageProvider(CloudName, "key", "secret", rootFolder, uploadsEnabled, apiHost: ApiHost);
        ImageProviderFactory.Instance.Register(provider);
        return provider;
    }

    public static byte[] Png(int width, int height, bool noise = false)
    {
        using var bitmap = new SKBitmap(width, height);
        // Seed 1 makes noisy images identical on every call; OR-ing in 0xFF000000 keeps each pixel
        // fully opaque.
        var random = new Random(1);
        for (var x = 0; x < width; x++)
            for (var y = 0; y < height; y++)
                bitmap.SetPixel(x, y, noise ? new SKColor((uint)random.Next() | 0xFF000000) : SKColors.Red);
        return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    public static Task<IImageProviderAsset> Upload(this CloudinaryImageProvider provider, string folder, string name, params string[] keywords) =>
        provider.UploadAsync(new ImageProviderAsset { Filename = name + ".png", Name = name, Description = "about " + name, Keywords = keywords },
            new ImageProviderAssetData { Bytes = Png(4, 3) }, [new CloudinaryImageProviderOption(folder)]);

    private static int FreePort()
    {
        // Binding to port 0 lets the system choose a free port, which is read back and released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
