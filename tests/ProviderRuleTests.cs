/*
 * Checks the rules and error paths of CloudinaryImageProvider: how root folders, the Everything
 * switch and option settings shape the options, and how the uploads switch limits capabilities. It
 * also covers how search pages and raises its events, and which inputs are refused. Each test uses
 * a provider fresh from Site.Start.
 */
using AdaptiveImages.Cloudinary.ImageProvider;
using AdaptiveImages.Core;
using AdaptiveImages.Providers;
using Xunit;

namespace AdaptiveImages.Cloudinary.Tests;

/// <summary>
/// The rules and error paths of CloudinaryImageProvider
/// </summary>
public class ProviderRuleTests
{
    [Theory]
    [InlineData("shop", true)]
    [InlineData(null, true)]
    [InlineData("shop", false)]
    public async Task Options_of_a_root_folder_or_a_single_root_folder_are_everything_when_on_and_its_subfolders(string rootFolder, bool everything)
    {
        // Root 'shop' and no root with a single top-level folder 'shop' must give the same
        // options: the subfolders, led by Everything when it is on. Skip(1) drops Everything from
        // the expected names when it is off.
        var provider = Site.Start(rootFolder: rootFolder);
        provider.EverythingOption = everything;
        await provider.Upload("shop/shoes", "boot");
        await provider.Upload("shop/hats", "cap");

        var options = provider.Options.Cast<CloudinaryImageProviderOption>().ToList();

        Assert.Equal(new[] { "Everything", "shoes", "hats" }.Skip(everything ? 0 : 1), options.Select(o => o.DisplayName));
        if (!everything)
            return;
        // Everything searches the whole root folder and has no children.
        Assert.Equal("folder:\"shop/*\" AND resource_type:image AND access_mode:public", options[0].SearchExpression);
        Assert.Empty(options[0].Children);
    }

    [Fact]
    public async Task Options_get_a_child_for_each_setting_after_one_for_the_folder_itself()
    {
        var provider = Site.Start();
        provider.OptionSettings = [new CloudinaryImageProviderOptionSetting { Name = "Cars", SearchExpression = "tags:car" }];
        await provider.Upload("shop", "red car", "car");
        await provider.Upload("news", "headline");

        var shop = (CloudinaryImageProviderOption)provider.Options[0];
        var cars = Assert.IsType<CloudinaryImageProviderSettingOption>(shop.Children[1]);

        // Child 0, 📁, repeats the folder's own search. The setting's child joins the folder's
        // expression and its own with AND, and points back to the folder as Parent.
        Assert.Equal(["📁", "Cars"], shop.Children.Select(o => o.DisplayName));
        Assert.Equal(shop.SearchExpression, ((CloudinaryImageProviderOption)shop.Children[0]).SearchExpression);
        Assert.Equal(shop.SearchExpression + " AND tags:car", cars.SearchExpression);
        Assert.Same(shop, cars.Parent);
        // Searching through the setting with no keywords lists only shop images tagged car.
        Assert.Equal("red car", Assert.Single(await provider.SearchAsync(null, [cars])).Name);
    }

    [Fact]
    public async Task Options_allow_no_uploads_or_updates_when_uploads_are_disabled()
    {
        var provider = Site.Start(uploadsEnabled: false);
        await provider.Upload("shop", "car");

        // Without uploads exactly these three capabilities remain, so Uploading and every other
        // flag are absent.
        Assert.Equal(ImageProviderOptionCapability.Refreshing | ImageProviderOptionCapability.Searching | ImageProviderOptionCapability.ListingWithoutCriteria,
            Assert.Single(provider.Options).Capabilities);
    }

    [Fact]
    public async Task SearchAsync_pages_through_results_beyond_one_call_of_the_service()
    {
        var provider = Site.Start();
        for (var i = 0; i < 510; i++)
            await provider.Upload("shop", i.ToString());
        var option = new CloudinaryImageProviderOption("shop") { SearchResultPageSize = 300, Capabilities = ImageProviderOptionCapability.ListingWithoutCriteria };

        var page = await provider.SearchAsync(null, [option], 2);

        // 510 uploads at 300 a page: page 2 holds the last 210, and the first of them is the 301st
        // upload, named '300'.
        Assert.Equal(210, page.Count);
        Assert.Equal("300", page[0].Name);
    }

    [Fact]
    public async Task SearchAsync_lets_handlers_rewrite_keywords_and_complete_assets()
    {
        var provider = Site.Start();
        await provider.Upload("shop", "red car");
        await provider.Upload("shop", "blue car");
        // The Searching handler swaps 'red' for 'blue' before the search runs. MetadataSet sees
        // each found asset with its search resource, and here copies the format 'png' into
        // Description.
        provider.Searching += (_, e) => e.Keywords = "blue";
        provider.MetadataSet += (_, e) => ((ImageProviderAsset)e.Asset).Description = e.SearchResource.Format;

        var asset = Assert.Single(await provider.SearchAsync("red", [new CloudinaryImageProviderOption("shop")]));

        Assert.Equal(("blue car", "png"), (asset.Name, asset.Description));
    }

    [Fact]
    public async Task SearchAsync_needs_a_cloudinary_option_that_allows_the_search()
    {
        var provider = Site.Start();

        // No options gives ArgumentException, and a non-Cloudinary option gives
        // NotSupportedException. Whitespace-only keywords also give NotSupportedException for an
        // option not given ListingWithoutCriteria.
        await Assert.ThrowsAsync<ArgumentException>(() => provider.SearchAsync("car", []));
        await Assert.ThrowsAsync<NotSupportedException>(() => provider.SearchAsync("car", [new ImageProviderOption()]));
        await Assert.ThrowsAsync<NotSupportedException>(() => provider.SearchAsync(" ", [new CloudinaryImageProviderOption("shop")]));
    }

    [Fact]
    public async Task UploadAsync_goes_into_the_parent_folder_of_a_setting_and_takes_the_handlers_changes()
    {
        var provider = Site.Start();
        var setting = new CloudinaryImageProviderSettingOption { Folder = "shop/cars", Parent = new CloudinaryImageProviderOption("shop") };
        var payload = new ImageProviderAssetData { Bytes = Site.Png(2, 2) };

        // The setting's own Folder 'shop/cars' is passed over: the upload lands directly in its
        // Parent's folder, one segment below 'shop/'.
        Assert.Matches("^shop/[^/]+$", (await provider.UploadAsync(new ImageProviderAsset(), payload, [setting])).Id);

        // An Uploading handler can redirect the upload by changing UploadSettings.Folder.
        provider.Uploading += (_, e) => e.UploadSettings.Folder = "moved";
        Assert.StartsWith("moved/", (await provider.UploadAsync(new ImageProviderAsset(), payload, [setting])).Id);
    }

    [Fact]
    public async Task UploadAsync_refuses_an_empty_payload_and_reports_a_failed_upload()
    {
        var provider = Site.Start();
        CloudinaryImageProviderOption[] shop = [new("shop")];

        await Assert.ThrowsAsync<ArgumentException>(() => provider.UploadAsync(new ImageProviderAsset(), new ImageProviderAssetData { Bytes = [] }, shop));

        // Clearing the file in the Uploading handler makes the upload fail, which is reported as
        // AdaptiveImagesException rather than an argument error.
        provider.Uploading += (_, e) => e.UploadSettings.File = null;
        await Assert.ThrowsAsync<AdaptiveImagesException>(() => provider.UploadAsync(new ImageProviderAsset(), new ImageProviderAssetData { Bytes = [1] }, shop));
    }

    [Fact]
    public async Task GetAsync_reports_an_unknown_id()
    {
        var provider = Site.Start();

        await Assert.ThrowsAsync<ImageProviderException>(() => provider.GetAsync("shop/none"));
    }
}
