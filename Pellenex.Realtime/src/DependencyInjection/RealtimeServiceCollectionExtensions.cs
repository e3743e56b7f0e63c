using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Realtime.Broadcasting;
using Pellenex.Realtime.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Pellenex.Realtime.DependencyInjection;

/// <summary>
/// Realtime sunucu-tarafı DI kayıt uzantıları.
/// </summary>
public static class RealtimeServiceCollectionExtensions
{
    /// <summary>
    /// Gerçek host kaydı:
    /// <para>
    /// 1. <c>Realtime:*</c> bölümü <see cref="RealtimeServerOptions"/>'e
    ///    bind edilir.
    /// </para>
    /// <para>
    /// 2. Mevcut <c>IRealtimeBroadcaster</c> kayıtları kaldırılıp
    ///    <see cref="SignalRRealtimeBroadcaster"/> ile DEĞİŞTİRİLİR.
    /// </para>
    /// <para>
    /// 3. Caller MapHub kayıtlarını bağlar; bu uzantı yalnız bağımlılıkları kaydeder.
    /// </para>
    /// </summary>
    /// <param name="services">IServiceCollection.</param>
    /// <param name="configuration">appsettings.json (Realtime bölümü).</param>
    public static IServiceCollection AddPellenexRealtimeServer(
        this IServiceCollection services, IConfiguration configuration)
    {
        // GetSection never returns null. An absent Realtime section simply binds nothing.
        var section = configuration.GetSection(RealtimeServerOptions.SectionName);
        // The bind runs when the options are first resolved, not at registration. Keys missing
        // from the section keep the property defaults.
        services.AddOptions<RealtimeServerOptions>().Configure(o => section.Bind(o));

        // Önceki yayıncı kayıtlarını gerçek yayıncıyla değiştirir.
        services.RemoveAll<IRealtimeBroadcaster>();
        // Registered as a singleton, so one broadcaster instance serves every caller.
        services.AddSingleton<IRealtimeBroadcaster, SignalRRealtimeBroadcaster>();

        return services;
    }
}
