/*
 * Exposes a Cloudinary account as an image provider. It builds a cached tree of folder options,
 * searches, reads, downloads, updates and uploads assets. GetProviderOption builds each option
 * recursively, together with its subfolders and setting entries, and gives each one a Cloudinary
 * search expression. SearchAsync combines the last option passed with quoted keywords, fetches
 * enough results to cover the requested page, and caches that page. Asset metadata is kept as
 * Cloudinary context entries. UpdateAsync evicts the asset cache entry that GetAsync fills, then
 * reads the asset back. The injected cache uses a sliding expiry of CacheTimeout seconds for
 * option trees, resource URLs and search pages.
 */
using System.Web;
using CloudinaryDotNet;
using CloudinaryDotNet.Actions;
using CloudinaryDotNet.Core;
using AdaptiveImages.Configuration;
using AdaptiveImages.Core;
using AdaptiveImages.Helpers;
using AdaptiveImages.Providers;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Localization;
using EPiServer.Logging;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Newtonsoft.Json;

namespace AdaptiveImages.Cloudinary.ImageProvider
{
	/// <summary>
	/// Cloudinary image provider
	/// </summary>
	public class CloudinaryImageProvider
	:
	IImageProvider
	{
		/// <summary>
		/// One client, created by the constructor, serves every DownloadAsync call.
		/// </summary>
		private readonly HttpClient		_client;
		/// <summary>
		/// Either null, meaning no root folder, or a non-blank path, because the constructor
		/// rejects whitespace-only values.
		/// </summary>
		private readonly string			_rootFolder;
		/// <summary>
		/// Built once in the constructor from the account credentials and the API base address, and
		/// used by every Cloudinary request in the class.
		/// </summary>
		private readonly CloudinaryDotNet.Cloudinary		_cloudinary;

		/// <summary>
		/// Context keys written on upload and update. GetAsync and SearchAsync read the original
		/// filename key back so the uploaded name is shown instead of the public id.
		/// </summary>
		private const string ORIGINAL_FILENAME_METADATA_FIELDNAME	= "ai_originalFilename";
		private const string UPLOADED_BY_METADATA_FIELDNAME			= "ai_uploadedBy";
		private const string MODIFIED_BY_METADATA_FIELDNAME			= "ai_modifiedBy";
		private const string PROVIDER_METADATA_FIELDNAME			= "ai_provider";

		private readonly ILogger _logger							= LogManager.GetLogger(typeof(CloudinaryImageProvider));
		/// <summary>
		/// Injected members are resolved from the service locator when first accessed, so they can
		/// be used outside the constructor.
		/// </summary>
		private Injected<LocalizationService>						_localization;
		private Injected<ISynchronizedObjectInstanceCache>			_cache;
		/// <summary>
		/// Only consulted when the constructor receives no addon settings.
		/// </summary>
		private Injected<IAddonSettings>							_injectedAddonSettings;

		private readonly IAddonSettings _addonSettings;

		/// <summary>
		/// URL settings
		/// </summary>
		public CloudinaryImageProviderUrlSettings			UrlSettings { get; set; } = new CloudinaryImageProviderUrlSettings();

		/// <summary>
		/// Raised before a search. The Keywords value on the event args replaces the criteria, so a
		/// handler can rewrite the search terms.
		/// </summary>
		public event EventHandler<SearchingEventArgs>		Searching;

		/// <summary>
		/// Raised before an upload. The UploadSettings on the event args is what gets sent, so a
		/// handler can change or replace the upload parameters.
		/// </summary>
		public event EventHandler<UploadingEventArgs>		Uploading;

		/// <summary>
		/// Raised once per search result, after the asset is mapped, with both the asset and the
		/// raw search resource.
		/// </summary>
		public event EventHandler<MetadataEventArgs>		MetadataSet;

		internal string ApiKey { get; set; }

		internal string ApiSecret { get; set; }

		/// <summary>
		/// Size of a single search result page
		/// </summary>
		public int SearchResultPageSize { get; set; }		= 20;

		/// <summary>
		/// Show an "Everything" option for the selected folder
		/// </summary>
		public bool EverythingOption { get; set; }			= true;

		/// <summary>
		/// Add a separate "Everything" option for file uploads (if uploads are enabled and if the EverythingOption option is enabled)
		/// </summary>
		public bool EverythingOptionUploads { get; set; }	= true;

		/// <summary>
		/// Cache timeout for folder list
		/// </summary>
		public int CacheTimeout { get; set; }				= 30;

		private const string DEFAULT_API_HOST				= "api.cloudinary.com";

		/// <summary>
		/// Used by GetResourceUrl to strip the leading cloud name segment from custom-host URLs.
		/// </summary>
		private string _cloudName;

		/// <summary>
		/// Create a Cloudinary image provider configuration
		/// </summary>
		/// <param name="cloudName">Cloudinary cloud name</param>
		/// <param name="apiKey">Cloudinary API key</param>
		/// <param name="apiSecret">Cloudinary API secret</param>
		/// <param name="rootFolder">Root folder (leave empty to show the root folders of the cloud)</param>
		/// <param name="uploadsEnabled">Allow uploading files to the Cloudinary DAM</param>
		/// <param name="addonSettings">Addon settings object</param>
		/// <param name="apiHost">API host</param>
		public CloudinaryImageProvider(string cloudName, string apiKey, string apiSecret, string rootFolder = null, bool uploadsEnabled = true, IAddonSettings addonSettings = null, string apiHost = DEFAULT_API_HOST)
		{
			// Cloud name, key and secret must all be non-blank; any blank value throws before the
			// client is created.
			if (string.IsNullOrWhiteSpace(cloudName) || string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecret))
			{
				throw new ArgumentException("Missing cloud or API settings");
			}

			// Null is allowed and means no root folder; an empty or whitespace-only string throws.
			if (rootFolder != null && string.IsNullOrWhiteSpace(rootFolder))
			{
				throw new ArgumentNullException(nameof(rootFolder), "Root folder may not be an empty string, set to null if no root folder should be specified");
			}

			Name			= "cloudinary";
			DisplayName		= "Cloudinary";
			UploadsEnabled	= uploadsEnabled;
			ApiKey			= apiKey;
			ApiSecret		= apiSecret;
			_rootFolder		= rootFolder;
			_cloudName		= cloudName;
			_cloudinary		= new CloudinaryDotNet.Cloudinary(new Account(cloudName, apiKey, apiSecret));

			_cloudinary.Api.ApiBaseAddress = apiHost.Contains("://") ? apiHost : "https://" + apiHost;
			_client = new HttpClient();

			// Reading the injected service throws InvalidOperationException when nothing is
			// registered. That case and a null result both end in the same exception.
			try
			{
				_addonSettings = addonSettings ?? _injectedAddonSettings.Service;
			}
			catch (InvalidOperationException)
			{
				throw new Exception("No settings specified, and no instance of IAddonSettings has yet been registered in the dependency container. Commonly, the image provider is registered in the Configure() method of your Startup class.");
			}

			if (_addonSettings == null)
			{
				throw new Exception("No settings specified, and no instance of IAddonSettings has yet been registered in the dependency container. Commonly, the image provider is registered in the Configure() method of your Startup class.");
			}
		}

		protected CloudinaryDotNet.Cloudinary Cloudinary => _cloudinary;

		public bool	UploadsEnabled { get; set; }

		public string DisplayName { get; set; }

		public string Name { get; set; }

		public bool IgnoreFolders { get; set; }

		public string RootFolder => _rootFolder;

		public ImageProviderMetaDataProperty MetadataProperties { get; protected set; } = ImageProviderMetaDataProperty.author | ImageProviderMetaDataProperty.description | ImageProviderMetaDataProperty.caption;

		/// <summary>
		/// Additional options/settings
		/// </summary>
		public List<CloudinaryImageProviderOptionSetting> OptionSettings { get; set; } = new List<CloudinaryImageProviderOptionSetting>();

		/// <summary>
		/// The option tree is built only on a cache miss, which triggers one SubFolders request per
		/// folder visited, so the tree can be expensive to rebuild.
		/// </summary>
		public virtual IList<IImageProviderOption> Options
		{
			get
			{
				var cacheKey = $"{Name}_cloudinary_options_{Name}";
				if (_cache.Service.Get(cacheKey) is List<IImageProviderOption> result)
				{
					return result;
				}

				_logger.Debug("Refreshing folders for Cloudinary image provider...");

				result = new List<IImageProviderOption>();

				try
				{
					// With a root folder set, only the "Everything" entry (when EverythingOption is
					// on) and the root folder's direct subfolders are listed.
					if (!string.IsNullOrEmpty(RootFolder))
					{
						if (EverythingOption)
						{
							result.Add(GetProviderOption($"cloudinary_{Name}_all", _localization.Service.GetString("/cloudinaryDam/options/everything"), RootFolder, ignoreSubfolders: true, disableUploads: !EverythingOptionUploads));
						}

						// Each direct subfolder of the root folder becomes an option, and
						// GetProviderOption fetches its own subfolders in turn.
						var subFolders = _cloudinary.SubFolders(RootFolder);
						if (HttpUtil.IsSuccessStatusCode(subFolders.StatusCode))
						{
							foreach (var folder in subFolders.Folders)
							{
								result.Add(GetProviderOption("cloudinary_folder_" + folder.Path, folder.Name, folder.Path));
							}
						}
					}
					else if (!IgnoreFolders)
					{
						var rootFolders = _cloudinary.RootFolders();
						if (HttpUtil.IsSuccessStatusCode(rootFolders.StatusCode))
						{
							// If there's only one root folder (which is often the case), then expand that root folder to avoid showing a single menu item
							if (rootFolders.Folders.Count == 1 && EverythingOption)
							{
								// Reached only when there is exactly one root folder and
								// EverythingOption is on. With EverythingOption off, the single
								// folder is listed by the else branch instead.
								var theFolder = rootFolders.Folders[0];
								result.Add(GetProviderOption("cloudinary_folder_" + theFolder.Path + "_all", _localization.Service.GetString("/cloudinaryDam/options/everything"), theFolder.Path, ignoreSubfolders: true, disableUploads: !EverythingOptionUploads));

								var subFolders = _cloudinary.SubFolders(theFolder.Path);
								if (HttpUtil.IsSuccessStatusCode(subFolders.StatusCode))
								{
									foreach (var folder in subFolders.Folders)
									{
										result.Add(GetProviderOption("cloudinary_folder_" + folder.Path, folder.Name, folder.Path));
									}
								}
							}
							else
							{
								foreach (var folder in rootFolders.Folders)
								{
									result.Add(GetProviderOption("cloudinary_folder_" + folder.Path, folder.Name, folder.Path));
								}
							}
						}
					}

					// Cached even when empty, for example with IgnoreFolders set and no root
					// folder, or after a non-success status. Each access resets the sliding
					// expiry.
					_cache.Service.Insert(cacheKey, result, new(TimeSpan.FromSeconds(CacheTimeout), CacheTimeoutType.Sliding));
				}
				catch (Exception ex)
				{
					// The insert sits inside the try, so after a failure the partial list is
					// returned but not cached, and the next access retries.
					_logger.Error("Failed to retrieve folders from Cloudinary", ex);
				}

				return result;
			}
		}

		/// <inheritdoc/>
		public virtual async Task<string> GetUrlAsync(string id)
		{
			// Returns the HTTPS delivery URL from the resource details.
			var result = await _cloudinary.GetResourceAsync(id);

			return result.SecureUrl;
		}

		/// <inheritdoc/>
		public async Task<IImageProviderAssetData> DownloadAsync(string id)
		{
			// Resource details are fetched first because the download URL and MIME type both come
			// from them.
			var resource	= _cloudinary.GetResource(id); 
			var imageUrl	= resource.SecureUrl; 
			string mimeType;

			if (resource.Format == "pdf")
			{
				// PDFs are requested with a .png extension, which asks Cloudinary for a PNG
				// rendition. For example, ".../manual.pdf" becomes ".../manual.png", and the MIME
				// type is set to match.
				imageUrl	= Path.ChangeExtension(imageUrl, ".png");
				mimeType	= "image/png";
			}
			else
			{
				// The MIME type comes from the format, so "JPG" gives "image/jpg".
				mimeType = "image/" + resource.Format.ToLower();
			}

			var bytes = await _client.GetByteArrayAsync(imageUrl);

			return new ImageProviderAssetData
			{
				Bytes	= bytes,
				MimeType = mimeType
			};
		}

		/// <inheritdoc/>
		public async Task<IImageProviderAsset> GetAsync(string id)
		{
			// The cache is checked before the id is validated, so a cached asset is returned
			// without any request.
			if (ImageProviderAssetCache.GetAssetFromCache(id, Name) is ImageProviderAsset result)
			{
				return result;
			}

			if (string.IsNullOrWhiteSpace(id))
			{
				throw new ArgumentNullException(nameof(id), "Image ID not specified");
			}

			var resource = await _cloudinary.GetResourceAsync(id);
			// A missing image is detected by a blank PublicId on the response, not by an exception
			// from the call.
			if (string.IsNullOrWhiteSpace(resource.PublicId))
			{
				throw new ImageProviderException(this, $"Image with ID '{id}' could not be found");
			}

			// Fallback filename: the last segment of the public id plus the format. For example,
			// "products/red" with "jpg" gives "red.jpg". It is used only when no original filename
			// is stored in context.
			var filename = Path.GetFileName(resource.PublicId);
			if (!string.IsNullOrWhiteSpace(resource.Format))
			{
				filename += "." + resource.Format;
			}

			result = new ImageProviderAsset
			{
				Id			= resource.PublicId,
				Provider	= Name,
				Name		= resource.Context?["custom"]?.Value<string>("caption"),
				Description = resource.Context?["custom"]?.Value<string>("alt"),
				Filename	= resource.Context?["custom"]?.Value<string>(ORIGINAL_FILENAME_METADATA_FIELDNAME) ?? filename,
				Keywords	= resource.Tags,
				Width		= resource.Width,
				Height		= resource.Height,
				Filesize	= resource.Bytes,
				Thumbnail	= CreateThumbnailUrl(resource.PublicId, resource.Format)
			};

			ImageProviderAssetCache.AddAssetToCache(result);

			return result;
		}

		/// <inheritdoc />
		public string GetResourceUrl(string id = null)
		{
			// The key is per id; a null id gives a key ending in "_", which holds the base
			// delivery URL.
			var cacheKey = $"{Name}_cloudinary_resource_url_{id}";
			if (_cache.Service.Get(cacheKey) is string result)
			{
				return result;
			}

			// The URL built by this line is cached whether or not the hostname is rewritten below.
			result = id == null ? _cloudinary.Api.UrlImgUp.Secure().BuildUrl() : _cloudinary.Api.UrlImgUp.Secure().BuildUrl(id);

			if (UrlSettings.CustomHostname)
			{
				// If the built URL is not absolute, it is kept as is.
				if (Uri.TryCreate(result, UriKind.Absolute, out var uri))
				{
					var builder = new UriBuilder(uri)
					{
						Host = UrlSettings.Hostname
					};

					if (UrlSettings.ExcludeCloudName)
					{
						// Removes the leading "cloudname/" segment only, e.g. "/demo/image/upload/x"
						// becomes "/image/upload/x" for cloud "demo".
						if (builder.Path.StartsWith("/" + _cloudName + "/"))
						{
							// Only runs when the path begins with "/" + cloud name + "/";
							// otherwise the path is left unchanged.
							builder.Path = builder.Path.Substring(_cloudName.Length + 1);
						}
					}

					result = builder.Uri.ToString();
				}
			}

			_cache.Service.Insert(cacheKey, result, new(TimeSpan.FromSeconds(CacheTimeout), CacheTimeoutType.Sliding));

			return result;
		}

		/// <inheritdoc />
		public async Task<IList<IImageProviderAsset>> SearchAsync(string criteria, IEnumerable<IImageProviderOption> options = null, int? searchResultPage = null)
		{
			// Only the last option counts, so callers pass the chosen option last, for example
			// after its ancestors.
			if (options?.LastOrDefault() is not ImageProviderOption providerOption)
			{
				throw new ArgumentException("No provider option specified");
			}

			if (providerOption is not CloudinaryImageProviderOption option)
			{
				throw new NotSupportedException("Provider option must be of type CloudinaryImageProviderOption");
			}

			// Blank criteria need the ListingWithoutCriteria capability, which GetProviderOption
			// grants to every option it builds.
			if (string.IsNullOrWhiteSpace(criteria) && !option.Capabilities.HasFlag(ImageProviderOptionCapability.ListingWithoutCriteria))
			{
				throw new NotSupportedException("Provider option does not support listing results without criteria");
			}

			if (Searching != null)
			{
				var searchingEventArgs	= new SearchingEventArgs(option, criteria);

				Searching(this, searchingEventArgs);

				// A handler may return null or blank keywords, which turns the search into a plain
				// listing.
				criteria = searchingEventArgs.Keywords;
			}

			criteria			= criteria?.Trim();

			// Terms are split on spaces and underscores, quoted, and joined with AND. For example,
			// "red shoe_large" gives "red" AND "shoe" AND "large".
			var keywordCriteria	= string.IsNullOrWhiteSpace(criteria) ? null : string.Join(" AND ", criteria.Split(new char[] { ' ', '_' }, StringSplitOptions.RemoveEmptyEntries)?.Select(keyword => "\"" + keyword + "\"") ?? Array.Empty<string>()).Trim();
			// Keywords are ANDed with the option's expression. With a default option this gives
			// "red" AND resource_type:image AND access_mode:public.
			var expression		= !string.IsNullOrWhiteSpace(keywordCriteria) ? $"{keywordCriteria} AND {option.SearchExpression}" : option.SearchExpression;

			// The page is part of the key before it defaults to 1, so a null page and page 1 are
			// cached separately.
			var cacheKey = $"{Name}_cloudinary_search_{Name}_{expression}_{searchResultPage}";

			if (_cache.Service.Get(cacheKey) is IList<IImageProviderAsset> result)
			{
				return result;
			}

			searchResultPage		= searchResultPage ?? 1;
			// The option's page size wins; the addon's MaxSearchResultSize is only the fallback.
			var searchResultPageSize = option.SearchResultPageSize ?? _addonSettings.MaxSearchResultSize;
			// Every result up to the end of the requested page is fetched. Page 3 with size 20
			// gives maxResults 60.
			var maxResults			= searchResultPage.Value * searchResultPageSize;

			var resourcesResult		= await _cloudinary.Search()
				.Expression(expression)
				.WithField("context")
				.WithField("tags")
				.WithField("metadata")
				.MaxResults(maxResults)
				.ExecuteAsync();	// NOTE: Nullable type inference fails if we pass CancellationToken.None here

			var resources = resourcesResult.Resources;

			// Further batches of one page size are requested by cursor until the total reaches
			// maxResults or no cursor remains.
			while (!string.IsNullOrWhiteSpace(resourcesResult.NextCursor) && resources.Count < maxResults)
			{
				resourcesResult = await _cloudinary.Search()
					.Expression(expression)
					.WithField("context")
					.WithField("tags")
					.WithField("metadata")
					.NextCursor(resourcesResult.NextCursor)
					.MaxResults(searchResultPageSize)
					.ExecuteAsync();

				resources.AddRange(resourcesResult.Resources);
			}

			// Page 1 is returned as fetched. Later pages drop earlier results first: page 3 with
			// size 20 skips 40 and keeps at most 20.
			if (searchResultPage > 1)
			{
				// Skip results for previous pages
				var resultsToSkip = (searchResultPage.Value - 1) * searchResultPageSize;
				// When fewer results exist than the skip count, the page is empty.
				resources = resources.Skip(resultsToSkip).ToList();
				if (resources.Count > searchResultPageSize)
				{
					resources = resources.Take(searchResultPageSize).ToList();
				}
			}

			// Maps each search result to an asset. Caption, alt and the stored original filename
			// come from the flat context dictionary, and the resource's FileName is the fallback.
			var list = resources?.Select<SearchResource, IImageProviderAsset>(resource =>
			{
				var asset = new ImageProviderAsset
				{
					Id			= resource.PublicId,
					Provider	= Name,
					Name		= resource.Context?.ContainsKey("caption") == true ? resource.Context["caption"] : null,
					Description = resource.Context?.ContainsKey("alt") == true ? resource.Context["alt"] : null,
					Keywords	= resource.Tags,
					Filename	= resource.Context?.ContainsKey(ORIGINAL_FILENAME_METADATA_FIELDNAME) == true ? resource.Context[ORIGINAL_FILENAME_METADATA_FIELDNAME] : resource.FileName,
					Width		= resource.Width,
					Height		= resource.Height,
					Filesize	= resource.Bytes,
					Thumbnail	= CreateThumbnailUrl(resource.PublicId, resource.Format)
				};

				MetadataSet?.Invoke(this, new(asset, resource));

				return asset;
			}).ToList();

			// An empty list is cached too, so a search with no matches is not repeated until the
			// entry expires.
			_cache.Service.Insert(cacheKey, list ?? new List<IImageProviderAsset>(0), new(TimeSpan.FromSeconds(CacheTimeout), CacheTimeoutType.Sliding));

			// ToList returns a new list, so callers cannot change the cached instance.
			return list == null ? new List<IImageProviderAsset>(0) : list.ToList();
		}

		/// <inheritdoc />
		public async Task<IImageProviderAsset> UpdateAsync(IImageProviderAsset metadata, IEnumerable<IImageProviderOption> options = null)
		{
			if (metadata == null)
			{
				throw new ArgumentNullException(nameof(metadata), "No metadata specified");
			}

			if (string.IsNullOrWhiteSpace(metadata.Id))
			{
				throw new ArgumentException("Image ID may not be empty", nameof(metadata));
			}

			var idList = new List<string> { metadata.Id };

			// All existing tags are removed first. Each keyword is then added with its own
			// request, so the tags end up exactly equal to metadata.Keywords, or none when
			// Keywords is null or empty.
			var removeAllCommand = new TagParams
			{
				PublicIds	= idList,
				Command		= TagCommand.RemoveAll
			};

			_cloudinary.Tag(removeAllCommand);

			foreach (var keyword in metadata.Keywords ?? Array.Empty<string>())
			{
				var tagCommand = new TagParams
				{
					Tag			= keyword,
					PublicIds	= idList,
					Command		= TagCommand.Add
				};

				await _cloudinary.TagAsync(tagCommand);
			}

			// Context entries are written as "key=value" strings. A null description, name,
			// filename or user gives an empty value such as "alt=".
			var contextCommand = new ContextParams
			{
				ContextDict = new StringDictionary(new[]
				{
					"alt=" + metadata.Description,
					"caption=" + metadata.Name,
                    ORIGINAL_FILENAME_METADATA_FIELDNAME + '=' + metadata.Filename,
					MODIFIED_BY_METADATA_FIELDNAME + '=' + PrincipalInfo.CurrentPrincipal?.Identity?.Name
				}),
				PublicIds = idList
			};

			_cloudinary.Context(contextCommand);

			// The asset is read back after the update, past the copy cached before it.
			ImageProviderAssetCache.RemoveAssetFromCache(metadata.Id, Name);
			return await GetAsync(metadata.Id);
		}

		/// <inheritdoc />
		public async Task<IImageProviderAsset> UploadAsync(IImageProviderAsset metadata, IImageProviderAssetData payload, IEnumerable<IImageProviderOption> options = null)
		{
			// As in SearchAsync, only the last option decides where the upload goes.
			if (options?.LastOrDefault() is not IImageProviderOption providerOption)
			{
				throw new ArgumentException("No provider option specified");
			}

			if (providerOption is not CloudinaryImageProviderOption)
			{
				throw new NotSupportedException("Provider option must be of type CloudinaryImageProviderOption");
			}

			// Grand-child settings
			if (providerOption is CloudinaryImageProviderSettingOption settingOption && settingOption.Parent is not null)
			{
				// A setting option uploads into its parent folder option, whose Folder and type
				// the cast below relies on.
				providerOption = settingOption.Parent;
			}

			// Empty binary data is rejected before any upload request is made.
			if (payload.Bytes == null || payload.Bytes.Length == 0)
			{
				throw new ArgumentException("Image binary data was empty", nameof(payload));
			}

			var option = (CloudinaryImageProviderOption)providerOption;
			var uploadParams = new ImageUploadParams
			{
				Folder	= option.Folder,
				Context = new StringDictionary
				{
					new("alt", metadata.Description),
					new("caption", metadata.Name)
				},
				File = new FileDescription(metadata.Filename, new MemoryStream(payload.Bytes)),
				UseFilename = false,    // NOTE: This does NOT mean the original filename will not be used or persisted anywhere, but that there will be no random unique characters appended to the filename
				Tags = metadata.Keywords?.Any() == true ? string.Join(",", metadata.Keywords) : null
			};

			// The original filename is stored in context so later reads can show it instead of the
			// public id.
			uploadParams.Context.Add(ORIGINAL_FILENAME_METADATA_FIELDNAME, metadata.Filename);

			var uploadedBy = PrincipalInfo.CurrentPrincipal?.Identity?.Name;
			// The uploader key is added only when the current principal has a non-blank name.
			if (!string.IsNullOrWhiteSpace(uploadedBy))
			{
				uploadParams.Context.Add(UPLOADED_BY_METADATA_FIELDNAME, uploadedBy);
			}

			uploadParams.Context.Add(PROVIDER_METADATA_FIELDNAME, Name);

			var uploadingEventArgs = new UploadingEventArgs(option, metadata, uploadParams);

			Uploading?.Invoke(this, uploadingEventArgs);

			// Sends the event's UploadSettings, which is the handler's replacement if one was set.
			var result = await _cloudinary.UploadAsync(uploadingEventArgs.UploadSettings);	// NOTE: Nullable type inference fails if we pass CancellationToken.None here
			// A non-success status throws with Cloudinary's error message; nothing is cached.
			if (!HttpUtil.IsSuccessStatusCode(result.StatusCode))
			{
				throw new AdaptiveImagesException("Upload to Cloudinary failed: " + result.Error.Message);
			}

			// Built from the upload response alone, without a thumbnail and without going through
			// the asset cache.
			return new ImageProviderAsset
			{
				Id			= result.PublicId,
				Provider	= Name,
				Filename	= !string.IsNullOrWhiteSpace(metadata.Filename) ? metadata.Filename : Path.GetFileName(result.PublicId),
				Name		= result.Context?.Value<string>("caption"),
				Description	= result.Context?.Value<string>("alt"),
				Keywords	= result.Tags,
				Width		= result.Width,
				Height		= result.Height,
				Filesize	= result.Bytes
			};
		}

		private string CreateThumbnailUrl(string publicId, string format)
		{
			// PDFs get ".png" appended so the thumbnail is an image. For example, "docs/manual"
			// becomes "docs/manual.png", delivered at a width of 150.
			var resourcePublicId	= format == "pdf"
				? publicId + ".png"
				: publicId;

			return _cloudinary.Api.UrlImgUp.Transform(new Transformation().Width(150)).BuildUrl(resourcePublicId);
		}

		/// <summary>
		/// Retrieve a single "folder" provider option from cache, or construct a new instance otherwise and also fetch and add any available subfolders and settings
		/// </summary>
		/// <param name="id">Unique ID of the option</param>
		/// <param name="displayName">The display name of the option</param>
		/// <param name="folderPath">Path to the Cloudinary folder, if any, for a folder-based option, or <c>null</c> for default settings without any folder path</param>
		/// <param name="ignoreSubfolders">Exclude subfolders, if applicable</param>
		/// <param name="disableUploads">Disable uploads for this listing</param>
		/// <param name="ignoreSettings">Exclude settings for this listing</param>
		protected virtual CloudinaryImageProviderOption GetProviderOption(string id, string displayName, string folderPath = null, bool ignoreSubfolders = false, bool disableUploads = false, bool ignoreSettings = false)
		{
			_logger.Debug("Retrieving Cloudinary folder: " + folderPath + "...");

			// For optional values, see https://cloudinary.com/documentation/media_library_folders_search_api#search_context

			var capabilities = ImageProviderOptionCapability.Refreshing | ImageProviderOptionCapability.Searching | ImageProviderOptionCapability.ListingWithoutCriteria; 
			// Uploading and updating are granted only when the provider allows uploads and this
			// option does not disable them; every option can refresh, search and list.
			if (UploadsEnabled && !disableUploads)
			{
				capabilities |= ImageProviderOptionCapability.Uploading | ImageProviderOptionCapability.Updating;
			}

			var option = !string.IsNullOrWhiteSpace(folderPath)
				? new CloudinaryImageProviderOption(folderPath)
				: new CloudinaryImageProviderOption();

			// The provider name prefixes the id, keeping ids from different providers apart.
			option.Id					= $"{Name}_{id}";
			option.DisplayName			= displayName;
			option.SearchResultPageSize	= SearchResultPageSize;
			option.Capabilities			= capabilities;

			if (!ignoreSubfolders && !string.IsNullOrWhiteSpace(folderPath))
			{
				var subFolders = _cloudinary.SubFolders(folderPath);
				if (HttpUtil.IsSuccessStatusCode(subFolders.StatusCode))
				{
					// Recursion: each subfolder goes through this method again and fetches its own
					// subfolders. A child id is the parent id, "_", and the path with the parent
					// id text removed. For example, id "cloudinary_folder_a" with subfolder "a/b"
					// gives "cloudinary_folder_a_a/b".
					option.Children = subFolders.Folders.Select(x => GetProviderOption(id + "_" + x.Path.Replace(id, ""), x.Name, x.Path)).Cast<IImageProviderOption>().ToList();
				}
			}

			// Settings
			if (!ignoreSettings)
			{
				// Each setting becomes a child whose expression ANDs the setting's expression onto
				// the folder's. Its Parent link lets uploads through it go into this folder.
				foreach (var setting in OptionSettings)
				{
					GetProviderOption(id + "__" + setting.Name + "__setting", setting.Name, folderPath, true, disableUploads, true);	// Include but exclude from listing

					var settingOption = new CloudinaryImageProviderSettingOption
					{
						Id					= id + "__" + setting.Name + "__setting",
						DisplayName			= setting.Name,
						Capabilities		= option.Capabilities,
						Folder				= folderPath,
						Parent				= option,
						SearchExpression	= $"{option.SearchExpression} AND {setting.SearchExpression}"
					};

					option.Children.Add(settingOption);
				}
			}

			if (option.Children.Any())
			{
				// When there are children, a first entry lists the folder itself. Its ignore flags
				// stop any further recursion or setting children.
				var allItemsChild = GetProviderOption(id + "__all", "📁", folderPath, true, disableUploads, true);
				allItemsChild.SearchExpression = option.SearchExpression;	// Make sure this uses the expression of the parent folder (including any settings), not a default one

				option.Children.Insert(0, allItemsChild);
			}

			return option;
		}
	}
}
