namespace AdaptiveImages.Cloudinary.ImageProvider
{
	/// <summary>
	/// A provider option made from a <see cref="CloudinaryImageProviderOptionSetting"/> below a folder option
	/// </summary>
	public class CloudinaryImageProviderSettingOption
	:
	CloudinaryImageProviderOption
	{
		/// <summary>
		/// The folder option that this setting belongs to
		/// </summary>
		public CloudinaryImageProviderOption Parent { get; set; }
	}
}
