// Stand-in for the image add-on's string helpers (AdaptiveImages.Helpers).
namespace AdaptiveImages.Helpers;

public static class StringExtensions
{
    public static string AppendTrailingSlash(this string value) => value.EndsWith('/') ? value : value + "/";
}
