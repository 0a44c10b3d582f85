namespace AdaptiveImages.Cloudinary.ImageProvider
{
	public class SearchingEventArgs
	:
	EventArgs
	{
		public SearchingEventArgs(CloudinaryImageProviderOption option, string keywords)
		{
			Option		= option;
			Keywords	= keywords;
		}

		public CloudinaryImageProviderOption Option { get; }

		/// <summary>
		/// Search criteria; handlers may rewrite them
		/// </summary>
		public string Keywords { get; set; }
	}
}
