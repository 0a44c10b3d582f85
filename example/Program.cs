// Does the host's part: wires the plug-in into a container as a site does, registers the provider,
// then runs one command a line from standard input (see README.md).
using System.Security.Principal;
using AdaptiveImages.Cloudinary;
using AdaptiveImages.Cloudinary.ImageProvider;
using AdaptiveImages.Configuration;
using AdaptiveImages.Controllers;
using AdaptiveImages.Delivery;
using AdaptiveImages.Providers;
using AdaptiveImages.Rendering;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

// Only command-line arguments are read, given as pairs such as --CloudName=demo, so every setting
// below comes from those switches.
var config = new ConfigurationBuilder().AddCommandLine(args).Build();
// Get gives null when no argument matches a settings property, so an empty command line still
// yields default settings, with Enabled false and every number 0.
var settings = config.Get<CloudinarySettings>() ?? new CloudinarySettings();

var container = new ServiceCollection().AddCms().AddAdaptiveImages().AddCloudinary(settings).BuildServiceProvider();
// Must run before the provider is used, since the asset cache resolves its cache service through
// the service locator, which now reads from this container.
ServiceLocator.SetServiceProvider(container);
// Code that reads PrincipalInfo.CurrentPrincipal sees the local user name with no roles.
PrincipalInfo.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(Environment.UserName), []);

// UploadsEnabled defaults to true when the switch is absent and ApiHost defaults to
// api.cloudinary.com.
var provider = new CloudinaryImageProvider(config["CloudName"], config["ApiKey"], config["ApiSecret"], config["RootFolder"],
    config.GetValue("UploadsEnabled", true), apiHost: config["ApiHost"] ?? "api.cloudinary.com");
// Runs after construction, so any settable provider property whose name matches a switch gets that
// value.
config.Bind(provider);
// A provider registered earlier under the same Name is replaced.
ImageProviderFactory.Instance.Register(provider);

// Depth first: each option is checked before its children, and the first match in list order wins;
// null when no option anywhere has the id.
IImageProviderOption FindOption(IEnumerable<IImageProviderOption> options, string id) =>
    options.Select(o => o.Id == id ? o : FindOption(o.Children, id)).FirstOrDefault(o => o != null);

// Wraps the match in a one-element array; an unknown id throws, and the loop's catch prints the
// message.
IImageProviderOption[] Option(string id) => [FindOption(provider.Options, id) ?? throw new ArgumentException("No option " + id)];

void PrintOptions(IEnumerable<IImageProviderOption> options, string indent)
{
    foreach (var option in options)
    {
        // The last column is empty for options that are not Cloudinary options.
        Console.WriteLine($"{indent}{option.Id}  {option.DisplayName}  [{option.Capabilities}]  {(option as CloudinaryImageProviderOption)?.SearchExpression}");
        PrintOptions(option.Children, indent + "  ");
    }
}

// Strings print as they are and anything else as JSON, so a null result prints null.
void Print(object value) => Console.WriteLine(value as string ?? JsonConvert.SerializeObject(value));

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splits off the command at the first space, e.g. "search root 2 cats" gives "search" and
    // "root 2 cats".
    var words = line.Trim().Split(' ', 2);
    var rest = words.Length > 1 ? words[1] : "";
    try
    {
        switch (words[0])
        {
            case "options":
                PrintOptions(provider.Options, "");
                break;
            case "upload":
                var upload = rest.Split(' ', 3);
                var asset = upload.Length > 2 ? JsonConvert.DeserializeObject<ImageProviderAsset>(upload[2]) : new ImageProviderAsset();
                // The file name comes from the path and overrides any Filename in the JSON.
                asset.Filename = Path.GetFileName(upload[1]);
                Print(await provider.UploadAsync(asset, new ImageProviderAssetData { Bytes = File.ReadAllBytes(upload[1]) }, Option(upload[0])));
                break;
            case "search":
                var search = rest.Split(' ', 3);
                // search <option id> <page or -> [criteria], e.g. "search root - cats" asks for
                // page null with criteria "cats".
                Print(await provider.SearchAsync(search.Length > 2 ? search[2] : null, Option(search[0]), search[1] == "-" ? null : int.Parse(search[1])));
                break;
            case "get":
                Print(await provider.GetAsync(rest));
                break;
            case "update":
                Print(await provider.UpdateAsync(JsonConvert.DeserializeObject<ImageProviderAsset>(rest)));
                break;
            case "download":
                // download <id> <output path>; a missing path throws, and the catch prints it.
                var download = rest.Split(' ', 2);
                var data = await provider.DownloadAsync(download[0]);
                File.WriteAllBytes(download[1], data.Bytes);
                Print($"{data.MimeType} {data.Bytes.Length}");
                break;
            case "geturl":
                Print(await provider.GetUrlAsync(rest));
                break;
            case "resourceurl":
                // An empty argument asks for the resource URL with a null id.
                Print(provider.GetResourceUrl(rest == "" ? null : rest));
                break;
            case "url":
                // GetRequiredService returns the last IAdaptiveImageUrlBuilder registered in the
                // container.
                Print(container.GetRequiredService<IAdaptiveImageUrlBuilder>().GetImageUrl(JsonConvert.DeserializeObject<ImageRenderSettings>(rest)));
                break;
            case "original":
                var files = rest.Split(' ', 2);
                using (var original = File.OpenRead(files[0]))
                using (var output = File.Create(files[1]))
                {
                    // Runs every SettingCloudinaryTransformations handler on the opened file; the
                    // result is the handlers' stream or the original.
                    var final = await new AdaptiveImagesController().OriginalForCloudinaryAsync(original);
                    await final.CopyToAsync(output);
                    Print($"{original.Length} -> {output.Length}");
                }
                break;
            case "":
                break;
            default:
                Print("Unknown command: " + words[0]);
                break;
        }
    }
    catch (Exception ex)
    {
        // Any failure, including a missing argument, prints its message and the loop moves on to
        // the next line.
        Print(ex.Message);
    }
}
