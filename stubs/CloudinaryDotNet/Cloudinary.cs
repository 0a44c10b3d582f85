// Stand-in for the CloudinaryDotNet client (namespace CloudinaryDotNet): works on the cloud kept in this
// process (Cloud.cs), reading sizes and formats of uploads with SkiaSharp.
using System.Net;
using CloudinaryDotNet.Actions;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace CloudinaryDotNet;

public class Account
{
    /// <summary>
    /// The cloud in this process checks no key or secret
    /// </summary>
    public Account(string cloud, string apiKey, string apiSecret) => Cloud = cloud;

    public string Cloud { get; }
}

public class Api(Account account)
{
    private string _apiBaseAddress = "https://api.cloudinary.com";

    /// <summary>
    /// Where resources are delivered from; an http address on this machine is served by this process
    /// </summary>
    public string ApiBaseAddress
    {
        get => _apiBaseAddress;
        set
        {
            _apiBaseAddress = value.TrimEnd('/');
            OriginServer.ListenAt(_apiBaseAddress);
        }
    }

    public Url UrlImgUp => new(account.Cloud);
}

public class Url(string cloud)
{
    private bool _secure;
    private Transformation _transformation;

    public Url Secure()
    {
        _secure = true;
        return this;
    }

    public Url Transform(Transformation transformation)
    {
        _transformation = transformation;
        return this;
    }

    public string BuildUrl(string source = null) => string.Join("/", new[]
    {
        $"{(_secure ? "https" : "http")}://res.cloudinary.com/{cloud}/image/upload", _transformation?.ToString(), source
    }.Where(part => !string.IsNullOrEmpty(part)));
}

public class Transformation
{
    private readonly List<string> _parameters = [];

    public Transformation Width(int width)
    {
        _parameters.Add("w_" + width);
        return this;
    }

    public override string ToString() => string.Join(",", _parameters);
}

public class FileDescription(string name, Stream stream)
{
    public string Name { get; } = name;
    public Stream Stream { get; } = stream;
}

public class StringDictionary : List<KeyValuePair<string, string>>
{
    public StringDictionary()
    {
    }

    /// <param name="pairs">"key=value" strings</param>
    public StringDictionary(IEnumerable<string> pairs) =>
        AddRange(pairs.Select(pair => pair.Split('=', 2)).Select(kv => new KeyValuePair<string, string>(kv[0], kv.Length > 1 ? kv[1] : "")));

    public void Add(string key, string value) => Add(new KeyValuePair<string, string>(key, value));
}

public class Cloudinary(Account account)
{
    private readonly Cloud _cloud = CloudinaryDotNet.Cloud.Named(account.Cloud);

    public Api Api { get; } = new(account);

    public Task<ImageUploadResult> UploadAsync(ImageUploadParams parameters)
    {
        var content = new MemoryStream();
        parameters.File?.Stream?.CopyTo(content);
        if (content.Length == 0)
        {
            return Task.FromResult(new ImageUploadResult { StatusCode = HttpStatusCode.BadRequest, Error = new Error { Message = "Missing or empty file" } });
        }

        var bytes = content.ToArray();
        var name = parameters.File.Name ?? "";
        // With UseFilename the public id is exactly the file name without its extension;
        // Cloudinary itself adds random characters unless UniqueFilename is turned off, and this
        // stub has no such setting.
        var id = parameters.UseFilename ? Path.GetFileNameWithoutExtension(name) : Guid.NewGuid().ToString("N")[..20];
        // A file SkiaSharp cannot decode is still stored, with width and height 0 and the format
        // taken from the name's extension, whereas Cloudinary rejects an invalid image upload.
        using var codec = SKCodec.Create(new MemoryStream(bytes));
        var resource = new StoredResource
        {
            PublicId = string.IsNullOrWhiteSpace(parameters.Folder) ? id : parameters.Folder.TrimEnd('/') + "/" + id,
            FileName = name,
            Format = codec == null ? Path.GetExtension(name).TrimStart('.').ToLowerInvariant()
                : codec.EncodedFormat == SKEncodedImageFormat.Jpeg ? "jpg" : codec.EncodedFormat.ToString().ToLowerInvariant(),
            Bytes = bytes,
            Width = codec?.Info.Width ?? 0,
            Height = codec?.Info.Height ?? 0,
            Tags = parameters.Tags?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList() ?? []
        };
        foreach (var (key, value) in parameters.Context ?? [])
        {
            resource.Context[key] = value;
        }

        _cloud.Add(resource);
        return Task.FromResult(new ImageUploadResult
        {
            StatusCode = HttpStatusCode.OK,
            PublicId = resource.PublicId,
            Context = JObject.FromObject(resource.Context),
            Tags = [.. resource.Tags],
            Width = resource.Width,
            Height = resource.Height,
            Bytes = resource.Bytes.Length
        });
    }

    /// <summary>
    /// SecureUrl is built from Api.ApiBaseAddress, so it points at the local origin server when
    /// that is a loopback http address; the real secure_url names Cloudinary's delivery host.
    /// </summary>
    public GetResourceResult GetResource(string publicId) => _cloud.Find(publicId) is not { } resource
        ? new GetResourceResult { StatusCode = HttpStatusCode.NotFound, Error = new Error { Message = "Resource not found - " + publicId } }
        : new GetResourceResult
        {
            StatusCode = HttpStatusCode.OK,
            PublicId = resource.PublicId,
            Format = resource.Format,
            SecureUrl = $"{Api.ApiBaseAddress}/{account.Cloud}/image/upload/{resource.PublicId}.{resource.Format}",
            Context = new JObject { ["custom"] = JObject.FromObject(resource.Context) },
            Tags = [.. resource.Tags],
            Width = resource.Width,
            Height = resource.Height,
            Bytes = resource.Bytes.Length
        };

    public Task<GetResourceResult> GetResourceAsync(string publicId) => Task.FromResult(GetResource(publicId));

    public GetFoldersResult RootFolders() => Folders("");

    public GetFoldersResult SubFolders(string path) => Folders(path.TrimEnd('/') + "/");

    /// <summary>
    /// The folders directly below a prefix ("" or "path/"), from the stored public ids
    /// </summary>
    private GetFoldersResult Folders(string prefix) => new()
    {
        StatusCode = HttpStatusCode.OK,
        Folders = _cloud.All()
            .Where(r => r.PublicId.StartsWith(prefix, StringComparison.Ordinal) && r.PublicId.IndexOf('/', prefix.Length) > 0)
            .Select(r => r.PublicId[prefix.Length..r.PublicId.IndexOf('/', prefix.Length)])
            .Distinct()
            .Select(name => new Folder { Name = name, Path = prefix + name })
            .ToList()
    };

    public Search Search() => new(_cloud);

    public void Tag(TagParams parameters)
    {
        foreach (var resource in parameters.PublicIds.Select(_cloud.Find).Where(r => r != null))
        {
            if (parameters.Command == TagCommand.RemoveAll)
                resource.Tags.Clear();
            else if (!resource.Tags.Contains(parameters.Tag))
                resource.Tags.Add(parameters.Tag);
        }
    }

    public Task TagAsync(TagParams parameters)
    {
        Tag(parameters);
        return Task.CompletedTask;
    }

    public void Context(ContextParams parameters)
    {
        foreach (var resource in parameters.PublicIds.Select(_cloud.Find).Where(r => r != null))
        {
            foreach (var (key, value) in parameters.ContextDict)
            {
                resource.Context[key] = value;
            }
        }
    }
}

/// <summary>
/// A search of the cloud: terms joined by " AND ", results in pages of at most 500 with a cursor
/// </summary>
public class Search
{
    private const int MostResults = 500;
    private readonly Cloud _cloud;
    private string _expression = "";
    private int _maxResults = 50;
    private string _nextCursor;

    internal Search(Cloud cloud) => _cloud = cloud;

    public Search Expression(string expression)
    {
        _expression = expression ?? "";
        return this;
    }

    /// <summary>
    /// Every field is returned, so this only keeps the call
    /// </summary>
    public Search WithField(string field) => this;

    public Search MaxResults(int maxResults)
    {
        _maxResults = maxResults;
        return this;
    }

    public Search NextCursor(string nextCursor)
    {
        _nextCursor = nextCursor;
        return this;
    }

    public Task<SearchResult> ExecuteAsync()
    {
        // Only terms joined by AND are understood, and only free text or the fields folder, tags,
        // format, resource_type and access_mode; Cloudinary's search also has OR, NOT and many
        // more fields, so such expressions match differently here. The cursor is the decimal
        // offset of the next page.
        var terms = _expression.Split(" AND ", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var matches = _cloud.All().Where(r => terms.All(term => Matches(r, term))).ToList();
        var offset = int.TryParse(_nextCursor, out var cursor) ? cursor : 0;
        var count = Math.Min(_maxResults, MostResults);

        return Task.FromResult(new SearchResult
        {
            StatusCode = HttpStatusCode.OK,
            Resources = matches.Skip(offset).Take(count).Select(r => new SearchResource
            {
                PublicId = r.PublicId,
                FileName = r.FileName,
                Format = r.Format,
                Context = new Dictionary<string, string>(r.Context),
                Tags = [.. r.Tags],
                Width = r.Width,
                Height = r.Height,
                Bytes = r.Bytes.Length
            }).ToList(),
            NextCursor = offset + count < matches.Count ? (offset + count).ToString() : null
        });
    }

    private static bool Matches(StoredResource resource, string term)
    {
        var colon = term.IndexOf(':');
        var field = term.StartsWith('"') || colon < 0 ? null : term[..colon];
        var value = (field == null ? term : term[(colon + 1)..]).Trim('"');

        return field switch
        {
            null => new[] { resource.PublicId, resource.FileName }.Concat(resource.Tags).Concat(resource.Context.Values)
                .Any(text => text?.Contains(value, StringComparison.OrdinalIgnoreCase) == true),
            "folder" => resource.PublicId.StartsWith(value.TrimEnd('*'), StringComparison.Ordinal),
            "tags" => resource.Tags.Contains(value, StringComparer.OrdinalIgnoreCase),
            "format" => string.Equals(resource.Format, value, StringComparison.OrdinalIgnoreCase),
            "resource_type" => value == "image",
            "access_mode" => value == "public",
            _ => false
        };
    }
}
