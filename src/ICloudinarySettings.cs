namespace AdaptiveImages.Cloudinary;

/// <summary>
/// Settings for Cloudinary delivery URLs and transfers
/// </summary>
public interface ICloudinarySettings
{
    bool Enabled { get; }

    /// <summary>
    /// Largest original, in bytes, handed to Cloudinary; 0 hands over originals unchanged
    /// </summary>
    int MaxFilesizeToCloudinary { get; }

    /// <summary>
    /// Pixel limit of the Cloudinary subscription, in megapixels
    /// </summary>
    int MaxDimensions { get; }

    /// <summary>
    /// Comma-separated transformation parameters added to every URL
    /// </summary>
    string DefaultParameters { get; }

    bool PreserveTransparency { get; }

    string HostName { get; }

    string CloudName { get; }

    string FolderPrefix { get; }

    bool LowerCaseUrls { get; }
}
