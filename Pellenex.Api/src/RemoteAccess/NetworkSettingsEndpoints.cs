/*
 * Serves a management-only GET and PUT for the device network settings. Each value is resolved
 * from the persisted settings file, falling back to the startup snapshot when the file leaves it
 * unset. GET reports that merged view and whether it differs from startup. PUT writes a new pair
 * and may schedule a service restart. The read-compare-write steps run under the shared
 * single-permit semaphore of NetworkSettingsLock, so concurrent PUTs cannot interleave.
 */
namespace Pellenex.Api.RemoteAccess;

using Pellenex.Api.LanCert;
using Pellenex.Api.Operations;
using Pellenex.Api.Tls;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

/// <summary>
/// GET/PUT /api/v1/devices/network — Ağ ayarları sekmesinin sunucu sözleşmesi: yönetici koruması,
/// bulut kurulumunda 409, değişiklik yoksa yazmaz, kilit altında ayar dosyasına yazar,
/// dosya hatasında 500 ve başlangıç anlık görüntüsüne göre yeniden başlatma ipucu.
/// </summary>
public static class NetworkSettingsEndpoints
{
    public static IEndpointRouteBuilder MapNetworkSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/v1/devices/network").RequireAuthorization("Management");

        group.MapGet(
            "",
            (IServiceProvider sp, RemoteAccessStatus remote, TlsRuntimeState tls, INetworkSettingsStore store, NetworkStartupState startup) =>
            {
                // When no LanCertManager is registered, a fixed status with LAN certificate
                // disabled and "selfsigned" mode is reported instead.
                var lan = sp.GetService<LanCertManager>()?.Snapshot()
                          ?? new LanCertStatusDto(false, "selfsigned", null, null, null, false, null, null, Array.Empty<LanCertWarning>());
                var configured = Configured(store.Read(), startup);
                // RestartRequired compares the merged values with what the service started with.
                // For example, if the file says lanCertEnabled true but startup was false, a
                // restart is still needed.
                return Results.Ok(new NetworkStatusResponse(
                    lan,
                    remote.Snapshot(),
                    tls.Hosts,
                    tls.HttpsPort,
                    configured,
                    RestartRequired: configured.LanCertEnabled != startup.LanCertEnabled
                                     || configured.RemoteAccessEnabled != startup.RemoteAccessEnabled));
            });

        group.MapPut(
            "",
            async Task<IResult> (
                [FromBody] NetworkSettingsRequest? req,
                HttpContext http,
                IConfiguration configuration,
                INetworkSettingsStore store,
                NetworkStartupState startup,
                IServiceRestarter restarter,
                NetworkSettingsLock gate,
                ILoggerFactory logs,
                CancellationToken ct) =>
            {
                var log = logs.CreateLogger("Pellenex.Api.RemoteAccess");

                // Both flags must be present and non-null; the patterns bind them to the locals
                // used below.
                if (req?.LanCertEnabled is not { } lanCert || req.RemoteAccessEnabled is not { } remoteAccess)
                {
                    return Results.Problem(
                        "İstek gövdesi gerekli: {\"lanCertEnabled\": true|false, \"remoteAccessEnabled\": true|false}.",
                        statusCode: StatusCodes.Status400BadRequest,
                        title: "Bad request");
                }

                // Bulut (SaaS): bu ayarlar Fly secrets / process env'den gelir; dosyaya yazılsa bile sessizce ezilirdi → reddet.
                if (!string.IsNullOrWhiteSpace(configuration["TenantControl:ConnectionString"]))
                {
                    return Results.Problem(
                        "Bulut (SaaS) kurulumunda ağ ayarları buradan değiştirilemez.",
                        statusCode: StatusCodes.Status409Conflict,
                        title: "Conflict");
                }

                // The caller name is used only in log messages and falls back through two claim
                // types to a fixed placeholder.
                var who = http.User.Identity?.Name
                          ?? http.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value
                          ?? http.User.FindFirst("sub")?.Value
                          ?? "bilinmeyen";

                // The wait is taken before the try, so Release runs only after a successful
                // acquire. A cancelled wait throws without touching the semaphore.
                await gate.Semaphore.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    var current = Configured(store.Read(), startup);
                    var requested = new NetworkConfiguredDto(lanCert, remoteAccess);
                    // Pending is judged against startup, not against the file. For example, with
                    // startup false, file true and a request for false, the file must be
                    // rewritten, but no restart is pending.
                    var restartPending = lanCert != startup.LanCertEnabled || remoteAccess != startup.RemoteAccessEnabled;

                    // Record equality compares both flags. An unchanged request skips the write,
                    // yet can still report RestartRequired from an earlier change that has not
                    // been applied.
                    if (current == requested)
                    {
                        return Results.Ok(new
                        {
                            LanCertEnabled = lanCert,
                            RemoteAccessEnabled = remoteAccess,
                            RestartScheduled = false,
                            RestartRequired = restartPending,
                        });
                    }

                    // Önce ayar dosyası: yazılamazsa hiçbir şey değişmez, şu anki ayarlarla çalışma sürer.
                    try
                    {
                        // The file is written before any restart is scheduled, so a failed write
                        // leaves both the file and the running service as they were. Only I/O and
                        // access errors become a 500; other exceptions propagate.
                        store.Write(lanCert, remoteAccess);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        log.LogError(ex, "Ağ ayarları dosyası yazılamadı (işlemi yapan: {User}).", who);
                        return Results.Problem(
                            "Ayar dosyası yazılamadı; ağ ayarları değişmedi.",
                            statusCode: StatusCodes.Status500InternalServerError,
                            title: "Internal error");
                    }

                    // The && short-circuit means the restarter is called only when the new values
                    // differ from startup.
                    var scheduled = restartPending && restarter.TryScheduleRestart();
                    log.LogWarning(
                        "Ağ ayarları değişti (işlemi yapan: {User}): lan.raltetra {LanOld}→{LanNew}, internetten erişim {RemoteOld}→{RemoteNew}; servis yeniden başlatma {Restart}.",
                        who, current.LanCertEnabled, lanCert, current.RemoteAccessEnabled, remoteAccess,
                        !restartPending ? "gerekmiyor" : scheduled ? "planlandı" : "gerekli (elle)");

                    // RestartRequired is true only when a restart is needed but could not be
                    // scheduled, leaving a manual restart.
                    return Results.Ok(new
                    {
                        LanCertEnabled = lanCert,
                        RemoteAccessEnabled = remoteAccess,
                        RestartScheduled = scheduled,
                        RestartRequired = restartPending && !scheduled,
                    });
                }
                finally
                {
                    // Runs on every path out of the try, including the early no-change return and
                    // the 500.
                    gate.Semaphore.Release();
                }
            });

        // Returns the same builder so mapping calls can be chained.
        return app;
    }

    // Değer başına çözüm: dosyada belirtilmişse dosya, yoksa başlangıç anlık görüntüsü.
    private static NetworkConfiguredDto Configured(NetworkSettings file, NetworkStartupState startup) =>
        new NetworkConfiguredDto(
            file.LanCertEnabled ?? startup.LanCertEnabled,
            file.RemoteAccessEnabled ?? startup.RemoteAccessEnabled);
}
