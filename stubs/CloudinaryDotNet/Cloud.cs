// Stand-in for the Cloudinary service itself: each cloud's resources, kept in this process and shared by
// every client of that cloud, and the origin server that delivers them at a loopback API address.
using System.Collections.Concurrent;
using System.Net;

namespace CloudinaryDotNet;

internal class StoredResource
{
    public string PublicId { get; init; }
    public string FileName { get; init; }
    public string Format { get; init; }
    public byte[] Bytes { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public List<string> Tags { get; init; } = [];
    public Dictionary<string, string> Context { get; } = [];
}

internal class Cloud
{
    private static readonly ConcurrentDictionary<string, Cloud> Clouds = new();
    private readonly List<StoredResource> _resources = [];

    public static Cloud Named(string name) => Clouds.GetOrAdd(name, _ => new Cloud());

    public StoredResource[] All()
    {
        lock (_resources) return [.. _resources];
    }

    public StoredResource Find(string publicId)
    {
        lock (_resources) return _resources.Find(r => r.PublicId == publicId);
    }

    /// <summary>
    /// Stores a resource, replacing one with the same public id
    /// </summary>
    public void Add(StoredResource resource)
    {
        lock (_resources)
        {
            _resources.RemoveAll(r => r.PublicId == resource.PublicId);
            _resources.Add(resource);
        }
    }
}

/// <summary>
/// Answers GET /{cloud}/image/upload/{publicId}.{any extension} with the stored bytes
/// </summary>
internal static class OriginServer
{
    private static readonly ConcurrentDictionary<string, HttpListener> Listeners = new();

    public static void ListenAt(string apiBaseAddress)
    {
        if (Uri.TryCreate(apiBaseAddress, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
        {
            Listeners.GetOrAdd(uri.GetLeftPart(UriPartial.Authority) + "/", prefix =>
            {
                var listener = new HttpListener();
                listener.Prefixes.Add(prefix);
                listener.Start();
                _ = Serve(listener);
                return listener;
            });
        }
    }

    /// <summary>
    /// Any extension in the request is dropped and the stored bytes are sent as they are, with no
    /// content type set, whereas Cloudinary delivers the image converted to the requested format.
    /// </summary>
    private static async Task Serve(HttpListener listener)
    {
        while (true)
        {
            var context = await listener.GetContextAsync();
            var parts = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/').Split('/', 4);
            var resource = context.Request.HttpMethod == "GET" && parts.Length == 4 && parts[1] == "image" && parts[2] == "upload"
                ? Cloud.Named(parts[0]).Find(Path.ChangeExtension(parts[3], null))
                : null;

            if (resource == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            }
            else
            {
                context.Response.ContentLength64 = resource.Bytes.Length;
                await context.Response.OutputStream.WriteAsync(resource.Bytes);
            }

            context.Response.Close();
        }
    }
}
