// Stand-in for the CloudinaryDotNet client's HTTP helpers (CloudinaryDotNet.Core).
using System.Net;

namespace CloudinaryDotNet.Core;

public static class HttpUtil
{
    public static bool IsSuccessStatusCode(HttpStatusCode statusCode) => (int)statusCode is >= 200 and <= 299;
}
