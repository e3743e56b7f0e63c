/*
 * Maps the PIN and remember-token login routes, step-up re-authentication, the own-PIN change and
 * the user list used to pick who logs in. The three login routes (PIN only, remember token, PIN
 * for a chosen user) each authenticate first, then pass the user through ResolveBranchAsync and
 * finally CompleteLoginAsync, which registers the terminal, issues the JWT and optionally a
 * remember token. Step-up and own-PIN change instead reissue a token from the branch, terminal and
 * device claims of the current session. PinAttemptGuard counts PIN attempts per client or per user
 * id before each check and is told about successes afterwards.
 */
using System.Data;
using System.Security.Claims;
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Security;
using Pellenex.Application.Services.Cash;
using Pellenex.Application.Services.Identity;
using Pellenex.Domain.Identity;
using Pellenex.Shared.Results;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;

namespace Pellenex.Api.Endpoints;

public static class AuthEndpoints
{
    /// <summary>
    /// ASP.NET Core rate limiting resolves this name at request time, so a policy must be
    /// registered under exactly this string; both remember routes share it.
    /// </summary>
    public const string RememberLoginRateLimitPolicy = "RememberLoginRateLimit";

    /// <summary>
    /// Mapped on app rather than on the anonymous group, so this route does not inherit
    /// AllowAnonymous and RequireAuthorization applies.
    /// </summary>
    public const string StepUpPath = "/api/v1/auth/step-up";

    public const string StepUpRateLimitPolicy = "StepUpRateLimit";

    /// <summary>
    /// The own-PIN route is throttled by this policy in addition to the per-user PinAttemptGuard
    /// count.
    /// </summary>
    public const string OwnPinRateLimitPolicy = "OwnPinChangeRateLimit";
    public const string OwnPinPath = "/api/v1/auth/me/pin";

    /// <summary>
    /// Passed to HqOwnedWriteFilter.LockedOnBranchWithMessage for the own-PIN route at the end of
    /// MapAuthEndpoints.
    /// </summary>
    public const string OwnPinBranchMessage = "PIN merkezde değiştirilir.";

    public static IEndpointRouteBuilder MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        // Read once at mapping time only to log a warning; the pin-login handler reads the same
        // key again on every request.
        var config = app.ServiceProvider.GetRequiredService<IConfiguration>();
        if (config.GetValue<bool>("Auth:AllowPinOnlyLogin", false))
        {
            app.ServiceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()
                .CreateLogger("Pellenex.Api.Auth")
                .LogWarning("Yalnız-PIN girişi açık: PIN'ler kullanıcılar arasında ayırt edilebilir; önerilmez.");
        }

        // Routes added to this group are anonymous; the step-up, user-list and own-PIN routes are
        // mapped on app directly and set their own authorization.
        var group = app.MapGroup("/api/v1/auth").AllowAnonymous();

        group.MapPost("/pin-login", async (
            PinLoginRequest req,
            AuthenticatePinService svc,
            JwtTokenIssuer issuer,
            ITenantContext tenant,
            IUnitOfWork uow,
            IBranchRepository branches,
            IUserRepository users,
            ResolvePosTerminalService terminals,
            RememberLoginService remember,
            PinAttemptGuard guard,
            IConfiguration configuration,
            HttpContext http,
            CancellationToken ct) =>
        {
            // When the setting is false (the default) the route still exists but answers 404, as
            // if it were not mapped.
            if (!configuration.GetValue<bool>("Auth:AllowPinOnlyLogin", false))
            {
                return Results.NotFound();
            }

            // The guard is consulted before the PIN is checked; a non-null wait means the caller
            // is throttled and TooManyAttempts builds the reply.
            if (guard.TryBeginPinLogin(http) is { } wait)
            {
                return PinAttemptGuard.TooManyAttempts(http, wait);
            }

            var result = await svc.ExecuteAsync(req.Pin, ct);
            if (result.IsFailure)
            {
                // Unlike step-up and own-PIN, no attempt is refunded here, whatever the kind of
                // failure.
                return result.Match(_ => Results.Empty);
            }
            // Success is recorded before the branch is resolved, so a later branch error still
            // counts as a successful PIN for the guard.
            guard.SucceededPinLogin(http);
            var user = result.Value;

            // Branch checks need the authenticated user's id, so they can only run after the PIN
            // is verified.
            var (branchId, branchError) = await ResolveBranchAsync(uow, branches, users, user.Id, req.BranchId, ct);
            if (branchError is not null) return branchError;

            return await CompleteLoginAsync(user, branchId, req.DeviceId, req.DeviceName, req.RememberMe, null, issuer, tenant, terminals, remember, ct);
        });

        group.MapPost("/remember-login", async (
            RememberLoginRequest req,
            RememberLoginService remember,
            JwtTokenIssuer issuer,
            ITenantContext tenant,
            IUnitOfWork uow,
            IBranchRepository branches,
            IUserRepository users,
            ResolvePosTerminalService terminals,
            CancellationToken ct) =>
        {
            // LoginAsync yields both the user and a replacement token, which is handed back to the
            // client in place of the presented one.
            var result = await remember.LoginAsync(req.Token, req.DeviceId, ct);
            if (result.IsFailure)
            {
                return result.Match(_ => Results.Empty);
            }
            var user = result.Value.User;
            var (branchId, branchError) = await ResolveBranchAsync(uow, branches, users, user.Id, req.BranchId, ct);
            if (branchError is not null) return branchError;
            // rememberMe is false because the new token is passed as rotatedToken, which
            // CompleteLoginAsync returns instead of issuing another and marks the JWT as rotated.
            return await CompleteLoginAsync(user, branchId, req.DeviceId, req.DeviceName, false, result.Value.NewToken, issuer, tenant, terminals, remember, ct);
        })
        .RequireRateLimiting(RememberLoginRateLimitPolicy);

        group.MapPost("/remember/revoke", async (
            RememberRevokeRequest req,
            RememberLoginService remember,
            CancellationToken ct) =>
        {
            await remember.RevokeAsync(req.Token, req.DeviceId, ct);
            // Returns 204 once RevokeAsync completes, without telling the caller whether a token
            // matched.
            return Results.NoContent();
        })
        .RequireRateLimiting(RememberLoginRateLimitPolicy);

        app.MapPost(StepUpPath, async (
            StepUpRequest req,
            ICurrentUser currentUser,
            ClaimsPrincipal principal,
            AuthenticatePinService svc,
            JwtTokenIssuer issuer,
            ITenantContext tenant,
            PinAttemptGuard guard,
            HttpContext http,
            CancellationToken ct) =>
        {
            // A session without a user id is answered with 401 before any attempt is counted.
            if (currentUser.UserId is not { } userId)
            {
                return Results.Problem("Oturum kullanıcısı bulunamadı", statusCode: StatusCodes.Status401Unauthorized, title: "Unauthorized");
            }
            if (guard.TryBeginUser(http, userId) is { } wait)
            {
                return PinAttemptGuard.TooManyAttempts(http, wait);
            }
            var result = await svc.ExecuteForUserAsync(userId, req.Pin, ct);
            if (result.IsFailure)
            {
                // Only a wrong PIN consumes an attempt; any other failure gives the counted
                // attempt back to the per-user guard.
                if (!AuthenticatePinService.IsWrongPin(result.Error))
                {
                    guard.RefundUser(http, userId);
                }
                return result.Match(_ => Results.Empty);
            }
            guard.SucceededUser(http, userId);
            var user = result.Value;
            // Step-up keeps the branch, terminal and paired device of the current session. A missing
            // terminal claim becomes null, but a missing branch claim is rejected.
            if (!Guid.TryParse(principal.FindFirst("branch_id")?.Value, out var branchId))
            {
                return Results.Problem("Oturumda şube bilgisi yok", statusCode: StatusCodes.Status400BadRequest);
            }
            // A token lacking terminal_id yields null here, which is passed on to Issue.
            var terminalId = Guid.TryParse(principal.FindFirst("terminal_id")?.Value, out var t) ? t : (Guid?)null;
            // With a device_id claim the token is reissued from the paired device; otherwise Issue
            // runs with the session's terminal, e.g. claims branch_id and terminal_id but no
            // device_id lead to Issue(user, tenant, branch, terminal, rotated: false). No remember
            // token is returned.
            var issued = Guid.TryParse(principal.FindFirst("device_id")?.Value, out var deviceId)
                ? issuer.IssueUserFromDevice(user, tenant.TenantId, branchId, deviceId)
                : issuer.Issue(user, tenant.TenantId, branchId, terminalId, rotated: false);
            return Results.Ok(new AuthResponse(
                issued.Token,
                issued.ExpiresAtUtc,
                new UserSummaryResponse(user.Id, user.DisplayName, user.Role, user.CanEnterStock, Capabilities.OrderedFor(user.Role)),
                null));
        }).RequireAuthorization()
        .RequireRateLimiting(StepUpRateLimitPolicy);

        group.MapGet("/remember-policy", async (RememberLoginService remember, CancellationToken ct) =>
        {
            // Exposes IsAllowedAsync anonymously, before anyone has logged in.
            var allowed = await remember.IsAllowedAsync(ct);
            return Results.Ok(new RememberPolicyResponse(allowed));
        });

        // Verifies the PIN of the user named in the route; the guard key is that route id, so
        // attempts against one user are counted separately from other users.
        group.MapPost("/users/{userId:guid}/pin-verify", async (
            Guid userId,
            PinLoginRequest req,
            AuthenticatePinService svc,
            JwtTokenIssuer issuer,
            ITenantContext tenant,
            IUnitOfWork uow,
            IBranchRepository branches,
            IUserRepository users,
            ResolvePosTerminalService terminals,
            RememberLoginService remember,
            PinAttemptGuard guard,
            HttpContext http,
            CancellationToken ct) =>
        {
            if (guard.TryBeginUser(http, userId) is { } wait)
            {
                return PinAttemptGuard.TooManyAttempts(http, wait);
            }
            var result = await svc.ExecuteForUserAsync(userId, req.Pin, ct);
            if (result.IsFailure)
            {
                // As in pin-login, failures are not refunded here, so every failed check uses up
                // an attempt.
                return result.Match(_ => Results.Empty);
            }
            guard.SucceededUser(http, userId);
            var user = result.Value;

            var (branchId, branchError) = await ResolveBranchAsync(uow, branches, users, user.Id, req.BranchId, ct);
            if (branchError is not null) return branchError;

            return await CompleteLoginAsync(user, branchId, req.DeviceId, req.DeviceName, req.RememberMe, null, issuer, tenant, terminals, remember, ct);
        });

        var usersEndpoint = app.MapGet("/api/v1/auth/users", (
            IUnitOfWork uow,
            IUserRepository repo,
            CancellationToken ct) => ReadScope.ReadAsync(uow, async ct =>
        {
            var all = await repo.ListAsync(ct);
            // Only active users with a stored PIN hash are listed; CanEnterStock is always false
            // and capabilities empty, because this list carries no session.
            return all
                .Where(u => u.IsActive && u.PinHash is not null)
                .Select(u => new UserSummaryResponse(u.Id, u.FullName, u.Role, false, Array.Empty<string>()))
                .ToList();
        }, ct));

        // Decided once at mapping time; with the key absent the default true leaves the list
        // anonymous.
        if (app.ServiceProvider.GetRequiredService<IConfiguration>().GetValue<bool>("Auth:AllowAnonymousUserList", true))
        {
            usersEndpoint.AllowAnonymous();
        }
        else
        {
            usersEndpoint.RequireAuthorization();
        }

        var ownPin = app.MapPost(OwnPinPath, async (
            ChangeOwnPinRequest req,
            ICurrentUser currentUser,
            ChangeOwnPinService svc,
            ClaimsPrincipal principal,
            JwtTokenIssuer issuer,
            ITenantContext tenant,
            UserStateCache userStates,
            PinAttemptGuard guard,
            HttpContext http,
            CancellationToken ct) =>
        {
            if (currentUser.UserId is not { } userId)
            {
                return Results.Problem("Oturum kullanıcısı bulunamadı", statusCode: StatusCodes.Status401Unauthorized, title: "Unauthorized");
            }
            if (guard.TryBeginUser(http, userId) is { } wait)
            {
                return PinAttemptGuard.TooManyAttempts(http, wait);
            }
            var result = await svc.ExecuteAsync(userId, req.CurrentPin, req.NewPin, ct);
            if (result.IsFailure)
            {
                // Recognises a wrong current PIN by exact ordinal comparison of the error message
                // text; if that text differs, every failure is refunded and none is counted.
                if (!string.Equals(result.Error.Message, "Mevcut PIN hatalı", StringComparison.Ordinal))
                {
                    guard.RefundUser(http, userId);
                }
                return result.Match(_ => Results.Empty);
            }
            guard.SucceededUser(http, userId);
            // Drops the cached state for this user after the PIN changed, so later reads do not
            // use the entry cached before the change.
            userStates.Invalidate(userId);
            var user = result.Value;
            // The new token reuses the session's branch, terminal and paired device, as in step-up.
            if (!Guid.TryParse(principal.FindFirst("branch_id")?.Value, out var branchId))
            {
                return Results.Problem("Oturumda şube bilgisi yok", statusCode: StatusCodes.Status400BadRequest);
            }
            var terminalId = Guid.TryParse(principal.FindFirst("terminal_id")?.Value, out var t) ? t : (Guid?)null;
            var issued = Guid.TryParse(principal.FindFirst("device_id")?.Value, out var deviceId)
                ? issuer.IssueUserFromDevice(user, tenant.TenantId, branchId, deviceId)
                : issuer.Issue(user, tenant.TenantId, branchId, terminalId, rotated: false);
            return Results.Ok(new AuthResponse(
                issued.Token,
                issued.ExpiresAtUtc,
                new UserSummaryResponse(user.Id, user.DisplayName, user.Role, user.CanEnterStock, Capabilities.OrderedFor(user.Role)),
                null));
        }).RequireAuthorization()
        .RequireRateLimiting(OwnPinRateLimitPolicy);
        // Applies the HQ-owned write filter to the own-PIN route with the "users" argument and the
        // branch message.
        HqOwnedWriteFilter.LockedOnBranchWithMessage(ownPin, OwnPinBranchMessage, "users");

        return app;
    }

    /// <summary>
    /// Runs after authentication and branch resolution. A terminal is resolved only when deviceId
    /// is non-blank; a rotated token takes precedence over issuing a new remember token. Example:
    /// remember-login passes rotatedToken, so Issue gets rotated: true and IssueAsync is not
    /// called; pin-login with RememberMe true and a blank deviceId gets a null terminal but
    /// IssueAsync still runs with that deviceId.
    /// </summary>
    private static async Task<IResult> CompleteLoginAsync(
        AuthenticatedUser user,
        Guid branchId,
        string deviceId,
        string? deviceName,
        bool rememberMe,
        string? rotatedToken,
        JwtTokenIssuer issuer,
        ITenantContext tenant,
        ResolvePosTerminalService terminals,
        RememberLoginService remember,
        CancellationToken ct)
    {
        Guid? terminalId = string.IsNullOrWhiteSpace(deviceId)
            ? null
            : await terminals.ExecuteAsync(deviceId, deviceName, branchId, ct);
        var token = issuer.Issue(user, tenant.TenantId, branchId, terminalId, rotated: rotatedToken is not null);

        var responseRemember = rotatedToken ?? (rememberMe
            ? await remember.IssueAsync(user.Id, deviceId, ct)
            : null);

        return Results.Ok(new AuthResponse(
            token.Token,
            token.ExpiresAtUtc,
            new UserSummaryResponse(user.Id, user.DisplayName, user.Role, user.CanEnterStock, Capabilities.OrderedFor(user.Role)),
            responseRemember));
    }

    /// <summary>
    /// Returns either a usable branch id with a null error or Guid.Empty with a problem result;
    /// callers must return the error when it is not null. The order is: pick requested or default
    /// branch, check the user's allowed list, then check the branch exists and is active.
    /// </summary>
    private static async Task<(Guid BranchId, IResult? Error)> ResolveBranchAsync(
        IUnitOfWork uow,
        IBranchRepository branches,
        IUserRepository users,
        Guid userId,
        Guid? requested,
        CancellationToken ct)
    {
        // The transaction only serves the reads below; it is rolled back in finally on every path,
        // so nothing is ever committed here.
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            Guid branchId;
            if (requested is { } requestedId)
            {
                branchId = requestedId;
            }
            else
            {
                var defaultBranch = await branches.GetDefaultAsync(ct).ConfigureAwait(false);
                if (defaultBranch is null)
                {
                    // With no branch requested and no default defined, the failure is reported as
                    // a server error rather than a client error.
                    return (Guid.Empty, Results.Problem("Varsayılan şube tanımlı değil", statusCode: StatusCodes.Status500InternalServerError));
                }
                branchId = defaultBranch.Id;
            }

            var allowedBranchIds = await users.ListBranchIdsAsync(userId, ct).ConfigureAwait(false);
            // An empty allowed list means the user is not restricted. Example: allowed {A, B} and
            // request C gives 403; allowed empty and request C passes to the existence check.
            if (allowedBranchIds.Count > 0 && !allowedBranchIds.Contains(branchId))
            {
                return (Guid.Empty, Results.Problem("Bu şubeye erişim yetkiniz yok", statusCode: StatusCodes.Status403Forbidden, title: "Forbidden"));
            }

            var branch = await branches.GetByIdAsync(branchId, ct).ConfigureAwait(false);
            // A branch that passes the allowed-list check can still fail here, e.g. when it is
            // listed for the user but inactive, giving 400.
            if (branch is null || !branch.IsActive)
            {
                return (Guid.Empty, Results.Problem("Şube bulunamadı veya pasif", statusCode: StatusCodes.Status400BadRequest));
            }

            return (branchId, null);
        }
        finally
        {
            // Rolling back in finally ends the transaction even when a repository call throws or
            // one of the early returns above is taken.
            await uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
