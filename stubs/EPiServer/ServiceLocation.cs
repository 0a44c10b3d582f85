// Stand-in for the CMS host's service location (EPiServer.ServiceLocation): the host hands over its
// container once it is built, and AddCms registers the CMS services that the plug-in injects.
using EPiServer.Framework.Cache;
using EPiServer.Framework.Localization;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation;

public static class ServiceLocator
{
    public static IServiceProvider Current { get; private set; }

    public static void SetServiceProvider(IServiceProvider container) => Current = container;
}

public struct Injected<T>
{
    public readonly T Service => (ServiceLocator.Current
        ?? throw new InvalidOperationException("The service container is not built yet")).GetService<T>();
}

public static class CmsServiceCollectionExtensions
{
    public static IServiceCollection AddCms(this IServiceCollection services) => services
        .AddSingleton<ISynchronizedObjectInstanceCache, MemoryObjectInstanceCache>()
        .AddSingleton(new LocalizationService(Path.Combine(AppContext.BaseDirectory, "lang")));
}
