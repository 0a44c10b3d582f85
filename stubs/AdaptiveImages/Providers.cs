// Stand-in for the image add-on's provider model (AdaptiveImages.Providers): the contract that image
// providers implement, their options and assets, the asset cache and the registry of providers.
using EPiServer.Framework.Cache;
using EPiServer.ServiceLocation;

namespace AdaptiveImages.Providers;

public interface IImageProvider
{
    string Name { get; }
    string DisplayName { get; }
    ImageProviderMetaDataProperty MetadataProperties { get; }
    IList<IImageProviderOption> Options { get; }
    Task<string> GetUrlAsync(string id);
    Task<IImageProviderAssetData> DownloadAsync(string id);
    Task<IImageProviderAsset> GetAsync(string id);
    string GetResourceUrl(string id = null);
    Task<IList<IImageProviderAsset>> SearchAsync(string criteria, IEnumerable<IImageProviderOption> options = null, int? searchResultPage = null);
    Task<IImageProviderAsset> UpdateAsync(IImageProviderAsset metadata, IEnumerable<IImageProviderOption> options = null);
    Task<IImageProviderAsset> UploadAsync(IImageProviderAsset metadata, IImageProviderAssetData payload, IEnumerable<IImageProviderOption> options = null);
}

[Flags]
public enum ImageProviderOptionCapability { Refreshing = 1, Searching = 2, ListingWithoutCriteria = 4, Uploading = 8, Updating = 16 }

[Flags]
public enum ImageProviderMetaDataProperty { author = 1, description = 2, caption = 4 }

public interface IImageProviderOption
{
    string Id { get; }
    string DisplayName { get; }
    ImageProviderOptionCapability Capabilities { get; }
    IList<IImageProviderOption> Children { get; }
}

public class ImageProviderOption : IImageProviderOption
{
    public string Id { get; set; }
    public string DisplayName { get; set; }
    public int? SearchResultPageSize { get; set; }
    public ImageProviderOptionCapability Capabilities { get; set; }
    public IList<IImageProviderOption> Children { get; set; } = new List<IImageProviderOption>();
}

public interface IImageProviderAsset
{
    string Id { get; }
    string Provider { get; }
    string Name { get; }
    string Description { get; }
    string[] Keywords { get; }
    string Filename { get; }
    int Width { get; }
    int Height { get; }
    long Filesize { get; }
    string Thumbnail { get; }
}

public class ImageProviderAsset : IImageProviderAsset
{
    public string Id { get; set; }
    public string Provider { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string[] Keywords { get; set; }
    public string Filename { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long Filesize { get; set; }
    public string Thumbnail { get; set; }
}

public interface IImageProviderAssetData
{
    byte[] Bytes { get; }
    string MimeType { get; }
}

public class ImageProviderAssetData : IImageProviderAssetData
{
    public byte[] Bytes { get; set; }
    public string MimeType { get; set; }
}

public class ImageProviderException(IImageProvider provider, string message) : Exception($"{provider.Name}: {message}");

/// <summary>
/// Assets kept in the CMS cache, by provider and id
/// </summary>
public static class ImageProviderAssetCache
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    public static IImageProviderAsset GetAssetFromCache(string id, string provider) =>
        string.IsNullOrWhiteSpace(id) ? null : new Injected<ISynchronizedObjectInstanceCache>().Service.Get(Key(id, provider)) as IImageProviderAsset;

    public static void AddAssetToCache(IImageProviderAsset asset) =>
        new Injected<ISynchronizedObjectInstanceCache>().Service.Insert(Key(asset.Id, asset.Provider), asset, new(Timeout, CacheTimeoutType.Sliding));

    public static void RemoveAssetFromCache(string id, string provider) =>
        new Injected<ISynchronizedObjectInstanceCache>().Service.Remove(Key(id, provider));

    private static string Key(string id, string provider) => $"imageprovider_asset_{provider}_{id}";
}

public class ImageProviderFactory
{
    private readonly Dictionary<string, IImageProvider> _providers = [];

    public static ImageProviderFactory Instance { get; } = new();

    /// <summary>
    /// Registers a provider under its name, replacing one registered before under that name
    /// </summary>
    public void Register(IImageProvider provider) => _providers[provider.Name] = provider;

    public IImageProvider Resolve(string name) => name != null && _providers.TryGetValue(name, out var provider) ? provider : null;
}
