using AdaptiveImages.Providers;

namespace AdaptiveImages.Cloudinary.ImageProvider
{
	/// <summary>
	/// Defines a Cloudinary folder
	/// </summary>
	public class CloudinaryImageProviderOption
	:
	ImageProviderOption
	{
		public CloudinaryImageProviderOption()
		{
			// Default Cloudinary search expression for DAM listings
			SearchExpression = "resource_type:image AND access_mode:public";
		}

		/// <summary>
		/// Create a provider option for a certain Cloudinary folder
		/// </summary>
		/// <param name="folderPath">Folder path</param>
		public CloudinaryImageProviderOption(string folderPath)
		: this()
		{
			Folder = folderPath;

			var folderExpression = "folder:\"" + folderPath + "/*\"";
			SearchExpression = !string.IsNullOrWhiteSpace(SearchExpression)
				? string.Join(" AND ", new[] { folderExpression, SearchExpression }).Trim()
				: folderExpression;
		}

		public string Folder { get; set; }

		/// <summary>
		/// (Cloudinary-specific) search expression for this provider option
		/// </summary>
		public string SearchExpression { get; set; }
	}
}
