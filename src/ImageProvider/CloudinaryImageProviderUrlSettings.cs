namespace AdaptiveImages.Cloudinary.ImageProvider
{
	/// <summary>
	/// Host name settings for resource URLs
	/// </summary>
	public class CloudinaryImageProviderUrlSettings
	{
		/// <summary>
		/// Replace the Cloudinary host name with <see cref="Hostname"/>
		/// </summary>
		public bool CustomHostname { get; set; }

		public string Hostname { get; set; }

		/// <summary>
		/// Remove the cloud name from the path of custom host name URLs
		/// </summary>
		public bool ExcludeCloudName { get; set; }
	}
}
