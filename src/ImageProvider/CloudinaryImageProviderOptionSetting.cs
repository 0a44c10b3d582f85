namespace AdaptiveImages.Cloudinary.ImageProvider
{
	/// <summary>
	/// An additional listing, added to every folder, that narrows the folder's search expression
	/// </summary>
	public class CloudinaryImageProviderOptionSetting
	{
		public string Name { get; set; }

		/// <summary>
		/// (Cloudinary-specific) search expression, joined to the folder's expression with AND
		/// </summary>
		public string SearchExpression { get; set; }
	}
}
