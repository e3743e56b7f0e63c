/*
 * Registers PlatformStore as scoped with TryAdd, so an earlier registration wins and repeated
 * calls add nothing.
 */
using Pellenex.Integrations.Platform.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Pellenex.Integrations.Platform;

public static class PlatformServiceCollectionExtensions
{
    public static IServiceCollection AddPellenexPlatformCore(this IServiceCollection services)
    {
        services.TryAddScoped<PlatformStore>();

        return services;
    }
}
