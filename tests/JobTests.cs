/*
 * Runs one scenario per job of the Cloudinary plug-in, from registration and URL building to
 * folder options, search, read, update, upload and download. Each test begins with Site.Start for
 * a fresh container and cloud name. Site.Upload always sends a 4x3 PNG whose filename and
 * description are built from the name, and the later assertions rely on those values.
 */
using AdaptiveImages.Cloudinary.ImageProvider;
using AdaptiveImages.Configuration;
using AdaptiveImages.Controllers;
using AdaptiveImages.Core;
using AdaptiveImages.Delivery;
using AdaptiveImages.Providers;
using AdaptiveImages.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AdaptiveImages.Cloudinary.Tests;

/// <summary>
/// One test for each job of the plug-in
/// </summary>
public class JobTests
{
    [Fact]
    public void AddCloudinary_serves_its_url_builder_after_AddAdaptiveImages_only()
    {
        Site.Start();
        Assert.IsType<CloudinaryUrlBuilder>(Site.Container.GetRequiredService<IAdaptiveImageUrlBuilder>());

        // Start's AddAdaptiveImages call is what let AddCloudinary succeed above. Clearing the
        // flag imitates a site that skipped that call, so AddCloudinary must throw.
        AddonSettings.Enabled = false;
        Assert.Throws<AdaptiveImagesException>(() => new ServiceCollection().AddCloudinary(new CloudinarySettings()));
    }

    [Fact]
    public async Task Originals_handed_to_Cloudinary_are_shrunk_when_MaxFilesizeToCloudinary_is_set()
    {
        // Seeded noise barely compresses, so this 300x200 PNG stays above the 20,000-byte limit
        // and must be shrunk.
        var image = Site.Png(300, 200, noise: true);
        Site.Start(new CloudinarySettings { MaxFilesizeToCloudinary = 20_000 });
        var shrunk = await new AdaptiveImagesController().OriginalForCloudinaryAsync(new MemoryStream(image));
        Assert.InRange(shrunk.Length, 1, 20_000);
        // The stream must be rewound to 0 so the caller reads from the start.
        Assert.Equal(0, shrunk.Position);

        Site.Start(new CloudinarySettings());
        var original = new MemoryStream(image);
        Assert.Same(original, await new AdaptiveImagesController().OriginalForCloudinaryAsync(original));
    }

    [Fact]
    public void GetImageUrl_builds_on_the_registered_provider_or_else_on_the_settings()
    {
        Site.Start(new CloudinarySettings { Enabled = true, HostName = "res.example.com", CloudName = "shop", FolderPrefix = "media", MaxDimensions = 25 });
        var builder = Site.Container.GetRequiredService<IAdaptiveImageUrlBuilder>();
        var render = new ImageRenderSettings { Image = { Id = "car", Provider = "cloudinary", Filename = "red car.png" }, Resized = true, Dimensions = { Width = 300, Height = 200 } };

        // 'cloudinary' is the provider Start registered, so its own cloud and images path are
        // used, not the settings' host, cloud or prefix. The filename 'red car.png' is slugged to
        // 'red-car.png'.
        Assert.Equal($"https://res.cloudinary.com/{Site.CloudName}/images/q_auto/w_300,h_200,c_scale/car/red-car.png", builder.GetImageUrl(render));

        render.Image.Provider = "elsewhere";
        // An unregistered provider falls back to the settings: their host and cloud, then the
        // prefix 'media' and the provider name.
        Assert.Equal("https://res.example.com/shop/image/upload/q_auto/w_300,h_200,c_scale/media/elsewhere/car/red-car.png", builder.GetImageUrl(render));
    }

    [Fact]
    public async Task Options_are_the_folders_of_the_cloud()
    {
        var provider = Site.Start();
        await provider.Upload("shop/shoes", "boot");
        await provider.Upload("news", "headline");

        var options = provider.Options;

        Assert.Equal(["shop", "news"], options.Select(o => o.DisplayName));
        // A folder with subfolders gets a first child, 📁, for itself, then one child per
        // subfolder.
        Assert.Equal(["📁", "shoes"], options[0].Children.Select(o => o.DisplayName));
        Assert.Equal("folder:\"shop/shoes/*\" AND resource_type:image AND access_mode:public", ((CloudinaryImageProviderOption)options[0].Children[1]).SearchExpression);
        Assert.True(options[1].Capabilities.HasFlag(ImageProviderOptionCapability.Uploading));
    }

    [Fact]
    public async Task SearchAsync_finds_the_images_of_a_folder_that_match_every_keyword()
    {
        var provider = Site.Start();
        await provider.Upload("shop", "red car", "red", "car");
        await provider.Upload("shop", "red bus", "red", "bus");
        await provider.Upload("news", "old car", "red", "car");

        // All keywords must match. 'red bus' lacks car, and 'old car' is in news, outside the only
        // option given, which leaves 'red car'; 'red_' is still expected to match the tag red.
        var found = await provider.SearchAsync("car red_", [new CloudinaryImageProviderOption("shop") { Capabilities = ImageProviderOptionCapability.Searching }]);

        Assert.Equal("red car", Assert.Single(found).Name);
    }

    [Fact]
    public async Task GetAsync_reads_an_image_and_its_metadata()
    {
        var provider = Site.Start();
        var uploaded = await provider.Upload("shop", "red car", "red", "car");

        var asset = await provider.GetAsync(uploaded.Id);

        Assert.Equal(("red car", "about red car", "red car.png", 4, 3, "cloudinary"), (asset.Name, asset.Description, asset.Filename, asset.Width, asset.Height, asset.Provider));
        Assert.Equal(["red", "car"], asset.Keywords);
        // Thumbnails use the public host over http with w_150 and no extension, unlike the
        // GetUrlAsync URL below.
        Assert.Equal($"http://res.cloudinary.com/{Site.CloudName}/image/upload/w_150/{uploaded.Id}", asset.Thumbnail);
    }

    [Fact]
    public async Task UpdateAsync_replaces_keywords_and_metadata()
    {
        var provider = Site.Start();
        var uploaded = await provider.Upload("shop", "red car", "red", "car");
        await provider.GetAsync(uploaded.Id);

        var asset = await provider.UpdateAsync(new ImageProviderAsset { Id = uploaded.Id, Name = "blue car", Description = "painted", Filename = "blue.png", Keywords = ["blue"] });

        Assert.Equal(("blue car", "painted", "blue.png"), (asset.Name, asset.Description, asset.Filename));
        // Keywords are replaced, not merged.
        Assert.Equal(["blue"], asset.Keywords);
    }

    [Fact]
    public async Task UploadAsync_stores_the_image_in_the_folder_of_the_option()
    {
        var provider = Site.Start();

        var asset = await provider.Upload("shop", "red car", "red");

        Assert.StartsWith("shop/", asset.Id);
        Assert.Equal(("red car", "about red car", "red car.png", 4, 3), (asset.Name, asset.Description, asset.Filename, asset.Width, asset.Height));
        Assert.Equal(["red"], asset.Keywords);
    }

    [Fact]
    public async Task DownloadAsync_returns_the_uploaded_bytes_and_their_type()
    {
        var provider = Site.Start();
        var uploaded = await provider.Upload("shop", "car");

        var data = await provider.DownloadAsync(uploaded.Id);

        // A plain red 4x3 Png encodes to the same bytes each time, so the downloaded bytes compare
        // equal.
        Assert.Equal(Site.Png(4, 3), data.Bytes);
        Assert.Equal("image/png", data.MimeType);
    }

    [Fact]
    public async Task Image_urls_come_from_the_cloud_or_a_custom_host_name()
    {
        var provider = Site.Start();
        var uploaded = await provider.Upload("shop", "car");

        Assert.Equal($"{Site.ApiHost}/{Site.CloudName}/image/upload/{uploaded.Id}.png", await provider.GetUrlAsync(uploaded.Id));

        provider.UrlSettings = new CloudinaryImageProviderUrlSettings { CustomHostname = true, Hostname = "img.example.com", ExcludeCloudName = true };
        // ExcludeCloudName leaves nothing between the custom host and image/upload; the cloud name
        // seen after it is part of the path passed in.
        Assert.Equal($"https://img.example.com/image/upload/{Site.CloudName}/car", provider.GetResourceUrl(Site.CloudName + "/car"));
    }
}
