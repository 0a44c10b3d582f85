// Stand-in for the CloudinaryDotNet client's parameters and results (CloudinaryDotNet.Actions).
using System.Net;
using Newtonsoft.Json.Linq;

namespace CloudinaryDotNet.Actions;

public class Error
{
    public string Message { get; set; }
}

public abstract class BaseResult
{
    public HttpStatusCode StatusCode { get; set; }
    public Error Error { get; set; }
}

public class ImageUploadParams
{
    public string Folder { get; set; }
    public StringDictionary Context { get; set; }
    public FileDescription File { get; set; }
    public bool UseFilename { get; set; }

    /// <summary>
    /// Comma-separated tags
    /// </summary>
    public string Tags { get; set; }
}

public class ImageUploadResult : BaseResult
{
    public string PublicId { get; set; }

    /// <summary>
    /// The context as key → value
    /// </summary>
    public JToken Context { get; set; }
    public string[] Tags { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long Bytes { get; set; }
}

public class GetResourceResult : BaseResult
{
    public string PublicId { get; set; }
    public string Format { get; set; }
    public string SecureUrl { get; set; }

    /// <summary>
    /// The context as {"custom": {key: value}}
    /// </summary>
    public JToken Context { get; set; }
    public string[] Tags { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long Bytes { get; set; }
}

public class Folder
{
    public string Name { get; set; }
    public string Path { get; set; }
}

public class GetFoldersResult : BaseResult
{
    public List<Folder> Folders { get; set; }
}

public class SearchResource
{
    public string PublicId { get; set; }
    public string FileName { get; set; }
    public string Format { get; set; }
    public Dictionary<string, string> Context { get; set; }
    public string[] Tags { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long Bytes { get; set; }
}

public class SearchResult : BaseResult
{
    public List<SearchResource> Resources { get; set; }
    public string NextCursor { get; set; }
}

/// <summary>
/// Only Add and RemoveAll exist in this stub; the library's TagCommand also has Remove and Replace.
/// </summary>
public enum TagCommand { Add, RemoveAll }

public class TagParams
{
    public List<string> PublicIds { get; set; }
    public TagCommand Command { get; set; }
    public string Tag { get; set; }
}

public class ContextParams
{
    public StringDictionary ContextDict { get; set; }
    public List<string> PublicIds { get; set; }
}
