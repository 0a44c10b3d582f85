// Stand-in for the image add-on's core (AdaptiveImages.Core).
namespace AdaptiveImages.Core;

public class AdaptiveImagesException(string message) : Exception(message);
