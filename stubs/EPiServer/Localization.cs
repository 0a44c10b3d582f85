// Stand-in for the CMS host's localization (EPiServer.Framework.Localization): reads the language
// XML files (languages/language/...) that ship with the plug-in.
using System.Xml.Linq;
using System.Xml.XPath;

namespace EPiServer.Framework.Localization;

public class LocalizationService(string languageFolder)
{
    private readonly XDocument[] _documents = Directory.Exists(languageFolder)
        ? Directory.GetFiles(languageFolder, "*.xml").Select(XDocument.Load).ToArray()
        : [];

    /// <summary>
    /// The text at a path such as /cloudinaryDam/options/everything, or the path itself when no file holds it
    /// </summary>
    public string GetString(string resourceKey) =>
        _documents.Select(d => d.XPathSelectElement("/languages/language" + resourceKey)?.Value)
            .FirstOrDefault(text => text != null) ?? resourceKey;
}
