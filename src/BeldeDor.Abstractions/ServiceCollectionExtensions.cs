/*
 * Registers a single singleton for object storage or for the key provider. If both storage methods
 * are called on the same collection, a single IObjectStorage resolves to the one registered last.
 */
using BeldeDor.Abstractions.Keys;
using BeldeDor.Abstractions.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace BeldeDor.Abstractions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddLocalObjectStorage(this IServiceCollection services, string rootDir, string urlPrefix)
    {
        return services.AddSingleton<IObjectStorage>(_ => new LocalFileObjectStorage(rootDir, urlPrefix));
    }

    public static IServiceCollection AddImageDiscardingObjectStorage(this IServiceCollection services, string rootDir, string urlPrefix)
    {
        // The local store is built inside the factory, so its root folder is created on first
        // resolution, not at registration. Only keys under the release prefixes ever reach it.
        return services.AddSingleton<IObjectStorage>(_ => new ImageDiscardingObjectStorage(
            new LocalFileObjectStorage(rootDir, urlPrefix)));
    }

    public static IServiceCollection AddFileKey(this IServiceCollection services, string keyPath, string? legacyBinPath = null)
    {
        return services.AddSingleton<IKeyProvider>(_ => new FileKeyProvider(keyPath, legacyBinPath));
    }
}
