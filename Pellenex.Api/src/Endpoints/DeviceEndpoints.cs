/*
 * Maps the device HTTP API onto three route groups: a management surface, an anonymous surface and
 * a device-bearer surface. The management surface issues pairing codes, lists and revokes devices
 * and exposes trust material. On the anonymous surface an untrusted device redeems a pairing code
 * and later trades its id and secret for a device token. On the device-bearer surface a paired
 * device lists its branch's users and logs a user in by PIN. Branch and device ids come from token
 * claims, and small private helpers turn service failure codes into problem responses. Draft
 * takeover recording and listing are mapped directly on the app, each guarded by a capability.
 */
using System.Security.Claims;
using Pellenex.Api.Auth;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Api.LanCert;
using Pellenex.Api.RemoteAccess;
using Pellenex.Api.Tls;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Security;
using Pellenex.Application.Services.Devices;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Pellenex.Api.Endpoints;

public static class DeviceEndpoints
{
    /// <summary>
    /// Extension method that registers every route below and returns the same builder so calls can
    /// be chained. It also hands the builder to the LAN certificate and network settings mappers.
    /// </summary>
    public static IEndpointRouteBuilder MapDeviceEndpoints(this IEndpointRouteBuilder app)
    {
        // Admin surface — gated by the Management policy.
        var admin = app.MapGroup("/api/v1/devices").RequireAuthorization("Management");

        // Issues a pairing code for the caller's own branch and answers with the data the app
        // encodes in its pairing QR code.
        admin.MapPost("/pairing-codes", async (
            CreatePairingCodeRequest req, ClaimsPrincipal principal, CreatePairingCodeService service,
            TlsRuntimeState tls, LanEndpointInfo lan, RemoteEndpointInfo remote,
            IConfiguration config, CancellationToken ct) =>
        {
            // A missing or non-GUID branch claim yields 400 here, whereas the device-bearer
            // endpoints answer 401 for the same case.
            if (!Guid.TryParse(principal.FindFirst("branch_id")?.Value, out var branchId))
                return Results.Problem("Oturum şubesi bulunamadı.", statusCode: StatusCodes.Status400BadRequest);
            var result = await service.ExecuteAsync(branchId, req.Kind, req.DeviceName, ct).ConfigureAwait(false);
            // Failures go through Problem, so only "not_found" becomes 404 and every other code
            // becomes 400.
            if (result.IsFailure) return Problem(result.Error.Message, result.Error.Code);
            var created = result.Value;
            // The v2 fields are omitted when neither LAN nor remote access is enabled, so v1 devices keep working.
            var payload = lan.Enabled || remote.Enabled
                ? new PairingQrPayload(2, tls.Hosts, tls.HttpsPort, tls.CertSha256, created.Code,
                    created.ExpiresAtUtc, created.BranchName, lan.Hostname, lan.TlsMode, remote.ServerId, lan.HostnameGeneration,
                    remote.Hostname)
                : new PairingQrPayload(1, tls.Hosts, tls.HttpsPort, tls.CertSha256, created.Code,
                    created.ExpiresAtUtc, created.BranchName, null, null, null, null, null);
            // Both payload versions carry the realized TLS hosts, port and certificate hash, so a
            // device can pin the certificate from the QR code alone.
            return Results.Ok(payload);
        });

        // Read-only device list for the management console.
        admin.MapGet("", async (IDeviceRepository repo, IUnitOfWork uow, CancellationToken ct) =>
            await ReadDevicesAsync(repo, uow, ct).ConfigureAwait(false));

        // Revokes a device by route id, recording the reason from the body.
        admin.MapPost("/{id:guid}/revoke", async (Guid id, RevokeDeviceRequest req, RevokeDeviceService service, DeviceRevocationCache cache, CancellationToken ct) =>
        {
            // If the service fails, the cache is left untouched and the caller gets a problem
            // response.
            var result = await service.ExecuteAsync(id, req.Reason, ct).ConfigureAwait(false);
            if (result.IsFailure) return Problem(result.Error.Message, result.Error.Code);
            // Evict exactly this device's cached entry so the revocation takes effect immediately on this node.
            cache.Invalidate(id);
            // 204 with no body signals success; the revoked device's later requests are judged
            // without the evicted entry.
            return Results.NoContent();
        });

        // Trust material the app renders into its "Bu sunucu güvenilir mi?" screen. Tls is the REALIZED state the cert
        // serves, not this process's config (see TlsRuntimeState).
        admin.MapGet("/server-info", (TlsRuntimeState tls, LanEndpointInfo lan, RemoteEndpointInfo remote) => Results.Ok(
            lan.Enabled || remote.Enabled
                ? new ServerInfoResponse(tls.Hosts, tls.HttpsPort, tls.CertSha256, tls.CertNotAfterUtc,
                    lan.Hostname, lan.HostnameGeneration, remote.ServerId, lan.TlsMode, remote.Hostname)
                : new ServerInfoResponse(tls.Hosts, tls.HttpsPort, tls.CertSha256, tls.CertNotAfterUtc, null, null, null, null, null)));

        // These mappers receive the app rather than the admin group, so they do not inherit the
        // Management policy and set their own authorization.
        LanCertEndpoints.MapLanCertEndpoints(app);
        NetworkSettingsEndpoints.MapNetworkSettingsEndpoints(app);

        // Public: a device that is NOT trusted yet redeems the code. Attempts are throttled by PinAttemptGuard and the
        // DevicePairRateLimit limiter.
        var anon = app.MapGroup("/api/v1/devices");

        // Redeems a pairing code and returns the new device id together with its secret, which the
        // device later exchanges at /token.
        anon.MapPost("/pair", async (PairDeviceRequest req, PairDeviceService service, PinAttemptGuard guard, HttpContext http, CancellationToken ct) =>
        {
            // The throttling key is derived from the request context, so repeated attempts from
            // the same caller share one counter.
            var pairKey = PinAttemptGuard.PairKey(http);
            // TryBegin returns a retry-after value when the key is blocked and null otherwise; the
            // property pattern matches only the non-null case.
            if (guard.TryBegin(pairKey) is { } retryAfter)
                return PinAttemptGuard.TooManyAttempts(http, retryAfter);
            var result = await service.ExecuteAsync(req.Code, req.DeviceName, req.Platform, req.AppVersion, ct).ConfigureAwait(false);
            // Every failure returns the same fixed message whatever the cause, while the status
            // still follows the error code through Problem.
            if (result.IsFailure) return Problem("Eşleştirme kodu geçersiz veya süresi doldu.", result.Error.Code);
            // The guard is told of success only after a valid redemption, so every failed code
            // counts against the key.
            guard.Succeeded(pairKey);
            var paired = result.Value;
            return Results.Ok(new PairDeviceResponse(paired.Device.Id, paired.DeviceSecret, paired.Device.BranchId,
                paired.BranchName, paired.Device.Kind));
        }).AllowAnonymous().RequireRateLimiting("DevicePairRateLimit");

        // Exchange the non-bearer {deviceId, deviceSecret} credential for a JWT (never return the static secret as a
        // bearer). Throttled by its own DeviceTokenRateLimit limiter.
        anon.MapPost("/token", async (IssueDeviceTokenRequest req, IssueDeviceTokenService service, JwtTokenIssuer issuer, ITenantContext tenant, CancellationToken ct) =>
        {
            // Every failure, whatever its code, becomes 401 with the service's message.
            var result = await service.ExecuteAsync(req.DeviceId, req.DeviceSecret, ct).ConfigureAwait(false);
            if (result.IsFailure)
                return Results.Problem(result.Error.Message, statusCode: StatusCodes.Status401Unauthorized);

            var device = result.Value;
            // The token carries the device id and branch from the service result plus the current
            // tenant, not values supplied in the request.
            var token = issuer.IssueDevice(device.Id, tenant.TenantId, device.BranchId);
            return Results.Ok(new DeviceTokenResponse(token.Token, token.ExpiresAtUtc));
        }).AllowAnonymous().RequireRateLimiting("DeviceTokenRateLimit");

        // Device-bearer surface, gated by the "DeviceOnly" policy. Every endpoint under here takes deviceId/branchId from
        // the token's `device_id` / `branch_id` claims, never from the route.
        var devices = app.MapGroup("/api/v1/devices/me").RequireAuthorization("DeviceOnly");

        // The login dropdown, scoped to the device's branch.
        devices.MapGet("/users", async (ClaimsPrincipal principal, ListDeviceUsersService service, CancellationToken ct) =>
        {
            // Without a parseable branch claim the list cannot be scoped, so the request is
            // rejected as unauthorized.
            if (!Guid.TryParse(principal.FindFirst("branch_id")?.Value, out var branchId))
                return Results.Unauthorized();
            var users = await service.ExecuteAsync(branchId, ct).ConfigureAwait(false);
            return Results.Ok(users);
        });

        // The device's own bearer + the user's PIN → a USER JWT bound to that device. PIN attempts per user are
        // throttled by PinAttemptGuard.
        devices.MapPost("/login", async (
            DeviceLoginRequest req, ClaimsPrincipal principal, DeviceLoginService service, JwtTokenIssuer issuer, ITenantContext tenant,
            PinAttemptGuard guard, HttpContext http, CancellationToken ct) =>
        {
            // The device bearer IS the second factor's subject, so these claims are required.
            if (!Guid.TryParse(principal.FindFirst("device_id")?.Value, out var deviceId)
                || !Guid.TryParse(principal.FindFirst("branch_id")?.Value, out var branchId))
                return Results.Unauthorized();

            // The throttle is keyed on both the request context and the target user id, so
            // guessing one user's PIN does not block logins for other users.
            if (guard.TryBeginUser(http, req.UserId) is { } retryAfter)
                return PinAttemptGuard.TooManyAttempts(http, retryAfter);

            var result = await service.ExecuteAsync(deviceId, req.UserId, req.Pin, ct).ConfigureAwait(false);
            // The user's counter resets only on success, before failure handling, so failed PINs
            // keep counting toward the block.
            if (result.IsSuccess)
                guard.SucceededUser(http, req.UserId);
            if (result.IsFailure)
                return Results.Problem(result.Error.Message, statusCode: result.Error.Code == "unauthorized" ? 403 : 400);
            var user = result.Value;

            // The user token is bound to the branch and device taken from the device bearer's
            // claims.
            var token = issuer.IssueUserFromDevice(user, tenant.TenantId, branchId, deviceId);
            return Results.Ok(new AuthResponse(token.Token, token.ExpiresAtUtc,
                new UserSummaryResponse(user.Id, user.DisplayName, user.Role, user.CanEnterStock, Capabilities.OrderedFor(user.Role)), null));
        });

        // Recording a draft takeover requires a session opened from a paired device and the `sale.void` capability.
        app.MapPost("/api/v1/devices/me/draft-takeovers", async (
            RecordDraftTakeoverRequest req, ClaimsPrincipal principal, ICurrentUser currentUser,
            RecordDraftTakeoverService service, CancellationToken ct) =>
        {
            // No group policy applies here, so a session lacking device claims is refused with 403
            // before the user check, which yields 401.
            if (!Guid.TryParse(principal.FindFirst("device_id")?.Value, out var deviceId)
                || !Guid.TryParse(principal.FindFirst("branch_id")?.Value, out var branchId))
                return Results.Problem("Devralma yalnız eşleşmiş bir cihazdan açılan oturumla yapılabilir.",
                    statusCode: StatusCodes.Status403Forbidden, title: "Forbidden");
            if (currentUser.UserId is not { } approverId) return Results.Unauthorized();

            // The command combines claim-derived ids and the approving user with the body fields;
            // the result's Replayed flag is passed straight into the response.
            var result = await service.ExecuteAsync(new RecordDraftTakeoverCommand(deviceId, branchId, approverId,
                req.FromUserId, req.TableId, req.LocalDraftId, req.ItemCount, req.Reason), ct).ConfigureAwait(false);
            if (result.IsFailure) return TakeoverProblem(result.Error.Message, result.Error.Code);
            return Results.Ok(ToResponse(result.Value.Takeover, result.Value.Replayed));
        }).RequireCapability("sale.void");

        // Lists recorded takeovers with optional user filters, a start time and a row limit, all
        // passed to the service unchanged except the start time.
        app.MapGet("/api/v1/draft-takeovers", async (Guid? from, Guid? to, DateTime? since, int? limit,
            ListDraftTakeoversService service, CancellationToken ct) =>
        {
            // Local times are converted to UTC, while Unspecified or Utc values are only
            // relabelled as UTC. For example, a query value of 10:00 with no offset is treated as
            // 10:00 UTC, not shifted by the server's time zone.
            var sinceUtc = since is { } s ? s.Kind == DateTimeKind.Local ? s.ToUniversalTime() : DateTime.SpecifyKind(s, DateTimeKind.Utc) : (DateTime?)null;
            var rows = await service.ExecuteAsync(from, to, sinceUtc, limit, ct).ConfigureAwait(false);
            return Results.Ok(rows.Select(r => new DraftTakeoverListItem(r.Takeover.Id, r.Takeover.BranchId,
                r.Takeover.DeviceId, r.DeviceName, r.Takeover.TableId, r.TableName, r.Takeover.FromUserId,
                r.FromUserName, r.Takeover.ToUserId, r.ToUserName, r.Takeover.LocalDraftId, r.Takeover.ItemCount,
                r.Takeover.Reason, r.Takeover.ApprovedBy, r.Takeover.CreatedAtUtc)).ToList());
        }).RequireCapability("menu.publish");
        return app;
    }

    /// <summary>
    /// Maps the takeover service's error codes to HTTP statuses; an unrecognised code falls back to
    /// 400 like "validation".
    /// </summary>
    private static IResult TakeoverProblem(string detail, string code)
    {
        var status = code switch
        {
            "validation" => StatusCodes.Status400BadRequest,
            "unauthorized" => StatusCodes.Status401Unauthorized,
            "forbidden" => StatusCodes.Status403Forbidden,
            "not_found" => StatusCodes.Status404NotFound,
            "conflict" => StatusCodes.Status409Conflict,
            _ => StatusCodes.Status400BadRequest
        };
        return Results.Problem(detail, statusCode: status);
    }
    /// <summary>
    /// Copies the persisted takeover into the response DTO and adds whether the request replayed an
    /// existing record.
    /// </summary>
    private static DraftTakeoverResponse ToResponse(Pellenex.Domain.Identity.DraftTakeover t, bool replayed)
        => new(t.Id, t.DeviceId, t.TableId, t.FromUserId, t.ToUserId, t.LocalDraftId, t.ItemCount,
            t.Reason, t.ApprovedBy, t.CreatedAtUtc, replayed);

    // The listing runs inside a transaction that is always rolled back, since nothing is written.
    private static async Task<IResult> ReadDevicesAsync(IDeviceRepository repo, IUnitOfWork uow, CancellationToken ct)
    {
        // The transaction is opened before the try so that the finally block only rolls back a
        // transaction that was actually begun.
        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var rows = await repo.ListManagementAsync(ct).ConfigureAwait(false);
            // ToList forces the projection inside the try, so mapping finishes before the rollback
            // runs.
            return Results.Ok(rows.Select(x => new DeviceManagementResponse(x.Device.Id, x.Device.Name, x.Device.Kind,
                x.Device.Platform, x.Device.AppVersion, x.Device.BranchId, x.Device.PairedAtUtc, x.PairedByName,
                x.Device.LastSeenAtUtc, x.Device.RevokedAtUtc, x.Device.RevokeReason))
                .ToList());
        }
        finally { await uow.RollbackAsync(ct).ConfigureAwait(false); }
    }

    /// <summary>
    /// Shared failure mapper for the pairing and revoke endpoints: "not_found" becomes 404 and any
    /// other code, including conflicts, becomes 400.
    /// </summary>
    private static Microsoft.AspNetCore.Http.IResult Problem(string detail, string code) =>
        Results.Problem(detail, statusCode: code == "not_found" ? StatusCodes.Status404NotFound : StatusCodes.Status400BadRequest);
}

/// <summary>
/// JSON body of the pairing code endpoint; Kind and DeviceName are passed to the service
/// unvalidated here.
/// </summary>
public sealed record CreatePairingCodeRequest(string Kind, string DeviceName);
