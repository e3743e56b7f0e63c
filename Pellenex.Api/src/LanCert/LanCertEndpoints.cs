/*
 * Exposes LAN certificate state over HTTP through a group guarded by the Management policy, plus
 * one route for devices guarded by DeviceOnly. The status and refresh handlers look up
 * LanCertManager and LanCertWorker from the service provider on each request, so both routes still
 * answer when those services are not registered. The device route merges LAN, TLS and
 * remote-access data into one DeviceEndpointResponse and turns an empty certificate hash into
 * null.
 */
using System.Net;using Pellenex.Api.RemoteAccess;using Pellenex.Api.Tls;using Microsoft.AspNetCore.Authorization;using Microsoft.AspNetCore.Builder;using Microsoft.AspNetCore.Mvc;using Microsoft.AspNetCore.Routing;

namespace Pellenex.Api.LanCert;

/// <summary>
/// LAN sertifika durumu ve cihaz uç nokta bilgisi API'leri.
/// </summary>
public static class LanCertEndpoints
{
    /// <summary>
    /// Returns the same builder it was given, so further mappings can be chained after this call.
    /// </summary>
    public static IEndpointRouteBuilder MapLanCertEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/v1/devices/lan-cert").RequireAuthorization("Management");
        group.MapGet("/status", (IServiceProvider sp) =>
        {
            // GetService returns null rather than throwing when the manager is not registered,
            // which lets the fallback below apply.
            var m = sp.GetService<LanCertManager>();
            // Without a manager, the route reports a fixed self-signed state with no warnings
            // instead of failing.
            return m is null
                ? Results.Ok(new LanCertStatusDto(false, "selfsigned", null, null, null, false, null, null, System.Array.Empty<LanCertWarning>()))
                : Results.Ok(m.Snapshot());
        });
        group.MapPost("/refresh", (IServiceProvider sp) =>
        {
            // Arka plan işçisi kayıtlıysa hemen uyandırılır.
            var w = sp.GetService<LanCertWorker>();
            // With no worker registered, 404 tells the caller that no refresh can be started.
            if (w is null)
                return Results.NotFound();
                w.Wake();
                // 202 Accepted fits because Wake only signals the worker; the renewal itself
                // finishes later.
                return Results.Accepted();
        });

        // /api/v1/devices/me/endpoint — cihazın bağlanacağı LAN, TLS ve uzak erişim bilgileri.
        app.MapGet("/api/v1/devices/me/endpoint", (LanEndpointInfo lan, TlsRuntimeState tls, RemoteEndpointInfo remote) =>
            Results.Ok(new DeviceEndpointResponse(
                Hostname: lan.Hostname,
                HostnameGeneration: lan.HostnameGeneration,
                ServerId: remote.ServerId,
                TlsMode: lan.TlsMode,
                Hosts: tls.Hosts,
                HttpsPort: tls.HttpsPort,
                RemoteHostname: remote.Hostname,
                CertSha256: string.IsNullOrEmpty(tls.CertSha256) ? null : tls.CertSha256)))
            .RequireAuthorization("DeviceOnly");

        return app;
    }
}
