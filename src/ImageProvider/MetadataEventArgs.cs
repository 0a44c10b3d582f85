using AdaptiveImages.Providers;
using CloudinaryDotNet.Actions;

namespace AdaptiveImages.Cloudinary.ImageProvider
{
	public class MetadataEventArgs
	:
	EventArgs
	{
		public MetadataEventArgs(IImageProviderAsset asset, SearchResource searchResource)
		{
			Asset			= asset;
			SearchResource	= searchResource;
		}

		/// <summary>
		/// The asset made from the search result
		/// </summary>
		public IImageProviderAsset Asset { get; }

		public SearchResource SearchResource { get; }
	}
}
