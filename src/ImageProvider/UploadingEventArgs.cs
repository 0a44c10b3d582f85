using AdaptiveImages.Providers;
using CloudinaryDotNet.Actions;

namespace AdaptiveImages.Cloudinary.ImageProvider
{
	public class UploadingEventArgs
	:
	EventArgs
	{
		public UploadingEventArgs(CloudinaryImageProviderOption option, IImageProviderAsset metadata, ImageUploadParams uploadSettings)
		{
			Option			= option;
			Metadata		= metadata;
			UploadSettings	= uploadSettings;
		}

		public CloudinaryImageProviderOption Option { get; }

		public IImageProviderAsset Metadata { get; }

		/// <summary>
		/// The parameters that get uploaded; handlers may change or replace them
		/// </summary>
		public ImageUploadParams UploadSettings { get; set; }
	}
}
