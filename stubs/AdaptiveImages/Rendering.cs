// Stand-in for the image add-on's render settings (AdaptiveImages.Rendering): what a page asks of an image.
namespace AdaptiveImages.Rendering;

public enum ProgressiveRenderingOption { Default, Auto, Progressive, ProgressiveSteep }

public class ImageRenderSettings
{
    public RenderedImage Image { get; set; } = new();
    public bool Thumbnail { get; set; }
    public int? Quality { get; set; }
    public ProgressiveRenderingOption ProgressiveRendering { get; set; }
    public bool Cropped { get; set; }
    public CropArea Cropping { get; set; } = new();
    public bool Resized { get; set; }
    public ImageDimensions Dimensions { get; set; } = new();
}

public class RenderedImage
{
    public string Id { get; set; }
    public string Provider { get; set; }
    public string Filename { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    /// <summary>
    /// Fractions of the width and height
    /// </summary>
    public double? FocalPointX { get; set; }
    public double? FocalPointY { get; set; }

    public bool HasFocalPoint() => FocalPointX.HasValue && FocalPointY.HasValue;
}

public class CropArea
{
    public int? Left { get; set; }
    public int? Top { get; set; }
    public int? Right { get; set; }
    public int? Bottom { get; set; }
    public int Width => Right.GetValueOrDefault() - Left.GetValueOrDefault();
    public int Height => Bottom.GetValueOrDefault() - Top.GetValueOrDefault();
    public bool ExplicitCoordinates { get; set; }
}

public class ImageDimensions
{
    public int Width { get; set; }
    public int Height { get; set; }
}
