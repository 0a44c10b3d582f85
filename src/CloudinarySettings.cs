/*
 * Plain settable implementation of ICloudinarySettings that Program.cs fills from command-line
 * switches and hands to AddCloudinary.
 */
namespace AdaptiveImages.Cloudinary;

public class CloudinarySettings : ICloudinarySettings
{
    public bool Enabled { get; set; }

    public int MaxFilesizeToCloudinary { get; set; }

    public int MaxDimensions { get; set; }

    public string DefaultParameters { get; set; }

    public bool PreserveTransparency { get; set; }

    public string HostName { get; set; }

    public string CloudName { get; set; }

    public string FolderPrefix { get; set; }

    public bool LowerCaseUrls { get; set; }
}
