/*
 * Table-driven checks of the URL builder: each row patches the base settings and a 1000x500 image
 * from JSON, and the full URL is compared. The base settings give host h and cloud c, so
 * Cloudinary URLs start with Upload.
 */
using AdaptiveImages.Delivery;
using AdaptiveImages.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Xunit;

namespace AdaptiveImages.Cloudinary.Tests;

/// <summary>
/// The rules of CloudinaryUrlBuilder.GetImageUrl, for an image 1000x500 with id "img" from provider "p"
/// </summary>
public class UrlRuleTests
{
    private const string Upload = "https://h/c/image/upload/";

    /// <summary>
    /// Disabled settings give the local /adaptiveimages path, and quality 50 is kept while 101
    /// becomes q_auto. PreserveTransparency gives f_auto for a PNG. For a TIF it gives
    /// fl_preserve_transparency and a .png name, after the default parameters, lower-cased with
    /// spaces dropped. 'A Photo.JPEG' becomes a-photo.jpg, and an id with a folder drops the
    /// filename.
    /// </summary>
    [Theory]
    [InlineData("{'Enabled':false}", "{}", "/adaptiveimages/p/img")]
    [InlineData("{}", "{'Quality':50}", Upload + "q_50/p/img")]
    [InlineData("{}", "{'Quality':101}", Upload + "q_auto/p/img")]
    [InlineData("{}", "{'Thumbnail':true}", Upload + "q_85/e_sharpen/p/img")]
    [InlineData("{}", "{'ProgressiveRendering':'Auto'}", Upload + "q_auto,fl_progressive:none/p/img")]
    [InlineData("{}", "{'ProgressiveRendering':'ProgressiveSteep'}", Upload + "q_auto,fl_progressive:steep/p/img")]
    [InlineData("{'PreserveTransparency':true}", "{'Image':{'Filename':'a.png'}}", Upload + "f_auto,q_auto/p/img/a.png")]
    [InlineData("{'PreserveTransparency':true,'DefaultParameters':'E_Grayscale, e_blur'}", "{'Image':{'Filename':'a.tif'}}", Upload + "e_grayscale,e_blur,fl_preserve_transparency,q_auto/p/img/a.png")]
    [InlineData("{'PreserveTransparency':true}", "{'Image':{'Filename':'A Photo.JPEG'}}", Upload + "q_auto/p/img/a-photo.jpg")]
    [InlineData("{}", "{'Image':{'Id':'shop/img','Filename':'img.gif'}}", Upload + "q_auto/p/shop/img")]
    [InlineData("{}", "{'Cropped':true,'Cropping':{'Left':100,'Right':300,'Top':50,'Bottom':250}}", Upload + "q_auto/w_200,h_200,c_fill,g_auto/p/img")]
    [InlineData("{}", "{'Cropped':true,'Image':{'FocalPointX':0.25,'FocalPointY':0.5}}", Upload + "q_auto/w_1000,h_500,c_fill,g_xy_center,x_0.25,y_0.5/p/img")]
    [InlineData("{}", "{'Cropped':true,'Cropping':{'Left':100,'Right':300,'Top':50,'Bottom':250,'ExplicitCoordinates':true}}", Upload + "q_auto/w_200,h_200,x_100,y_50,c_crop/p/img")]
    [InlineData("{}", "{'Cropped':true,'Cropping':{'Left':0,'Right':1200,'Top':0,'Bottom':250,'ExplicitCoordinates':true}}", Upload + "q_auto/w_1200,h_250,x_0,y_0,c_fill/p/img")]
    [InlineData("{'MaxFilesizeToCloudinary':1}", "{'Cropped':true,'Cropping':{'Left':100,'Right':300,'Top':50,'Bottom':250,'ExplicitCoordinates':true}}", Upload + "q_auto/w_0.2,h_0.4,x_0.1,y_0.1,c_crop/p/img")]
    [InlineData("{'MaxDimensions':1}", "{'Resized':true,'Dimensions':{'Width':2000,'Height':1000}}", Upload + "q_auto/w_1414,h_707,c_scale/p/img")]
    [InlineData("{'MaxDimensions':1}", "{'Cropped':true,'Cropping':{'Right':2000,'Bottom':1000},'Dimensions':{'Width':800,'Height':400}}", Upload + "q_auto/w_2000,h_1000,c_crop,g_auto/w_800,h_400,c_scale/p/img")]
    [InlineData("{'LowerCaseUrls':true}", "{'Image':{'Id':'IMG'}}", Upload + "q_auto/p/img")]
    public void GetImageUrl_follows_the_rules(string settingsJson, string renderJson, string expected)
    {
        // On the 100–300 by 50–250 box, a plain crop gives w_200,h_200,c_fill,g_auto. Explicit
        // coordinates give c_crop at x_100,y_50, but a box 1200 wide, past the 1000px image, gives
        // c_fill. With MaxFilesizeToCloudinary set, the box becomes fractions: 100/1000=0.1,
        // 200/1000=0.2, 50/500=0.1, 200/500=0.4.
        var settings = new CloudinarySettings { Enabled = true, HostName = "h", CloudName = "c", MaxDimensions = 25 };
        JsonConvert.PopulateObject(settingsJson, settings);
        Site.Start(settings);
        var render = new ImageRenderSettings { Image = { Id = "img", Provider = "p", Width = 1000, Height = 500 } };
        // With MaxDimensions 1, a 2000x1000 resize is scaled by √(1,000,000/2,000,000)≈0.707 to
        // 1414x707. A crop of that size ahead of a smaller 800x400 resize stays as given.
        JsonConvert.PopulateObject(renderJson, render);

        Assert.Equal(expected, Site.Container.GetRequiredService<IAdaptiveImageUrlBuilder>().GetImageUrl(render));
    }

    [Fact]
    public void GetImageUrl_needs_an_id_and_a_provider()
    {
        Site.Start();
        var builder = Site.Container.GetRequiredService<IAdaptiveImageUrlBuilder>();

        // A blank id gives an empty URL, whereas a missing provider throws.
        Assert.Equal("", builder.GetImageUrl(new ImageRenderSettings { Image = { Id = " ", Provider = "p" } }));
        Assert.Throws<ArgumentException>(() => builder.GetImageUrl(new ImageRenderSettings { Image = { Id = "img" } }));
    }
}
