/*
 * Wires up JWT bearer authentication, capability authorization, tenant resolution and per-request
 * identity services for the API. Each bearer token is checked for signature, issuer, audience and
 * lifetime. OnTokenValidated then rejects tokens issued before a restore, tokens naming an unknown
 * tenant, tokens whose user state has drifted and tokens from revoked devices. For the user-state
 * and device lookups, HttpContext.User is temporarily set to the token's principal. Forbidden
 * outcomes either become a PIN step-up signal or a Turkish 403 problem body. Background work gets
 * its tenant key from an async-local scope that restores the outer key on dispose.
 */
using System.Security.Claims;
using System.Text;
using System.Threading.RateLimiting;
using Pellenex.Api.Operations;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Application.Security;
using Pellenex.Domain.Common;
using Pellenex.Infrastructure.Tenancy;
using Pellenex.Persistence.Tenancy;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Pellenex.Api.Auth;

public static class AuthBootstrapExtensions
{
    public static IServiceCollection AddPellenexApiAuth(this IServiceCollection services, IConfiguration configuration)
    {
        IConfigurationSection jwtSection = configuration.GetSection("Jwt");
        // Binding happens when JwtOptions is first built; the post-configure registered next runs
        // after this binding.
        services.AddOptions<JwtOptions>().Configure(o => jwtSection.Bind(o));
        services.AddSingleton<IPostConfigureOptions<JwtOptions>, JwtSigningKeyPostConfigure>();
        IConfigurationSection posSection = configuration.GetSection("PosSession");
        services.AddOptions<PosSessionDefaults>().Configure(o => posSection.Bind(o));
        services.AddHttpContextAccessor();
        services.AddSingleton<IBackgroundTenantScope, BackgroundTenantScope>();
        services.AddSingleton<JwtTokenIssuer>();
        services.AddMemoryCache();
        services.AddSingleton<DeviceRevocationCache>();
        // Per-request check of Active/Role/PIN; reject stale JWT sessions.
        services.AddSingleton<UserStateCache>();

        // Capability-based authorization: authorization is derived from the role's capability set.
        services.AddSingleton<IAuthorizationHandler, CapabilityAuthorizationHandler>();

        // A forbidden request from a principal with a PIN gets the step-up signal instead of a
        // plain 403. See StepUp.IsPinRequired.
        services.AddSingleton<IAuthorizationMiddlewareResultHandler, TurkishAuthorizationMiddlewareResultHandler>();

        // Multi-tenant: choose the resolver by whether a tenant-control database connection
        // string is configured. Present → database-backed registry with a hot-reload hosted
        // service; absent → single-database mode fed by the static `Tenants` config section.
        // Either way the Api depends only on Application's ITenantRegistry abstraction.
        string? tenantControlConnectionString = configuration["TenantControl:ConnectionString"];
        if (!string.IsNullOrWhiteSpace(tenantControlConnectionString))
        {
            // One registry instance is built eagerly and registered as its concrete type, as
            // ITenantRegistry and as ITenantRegistryWriter, so readers, writers and the hosted
            // service share the same state.
            var dbRegistry = new DbTenantRegistry(tenantControlConnectionString);
            services.AddSingleton(dbRegistry);
            services.AddSingleton<ITenantRegistry>(dbRegistry);
            services.AddSingleton<Pellenex.Application.Abstractions.Tenancy.ITenantRegistryWriter>(dbRegistry);
            services.AddHostedService<TenantRegistryReloadService>();
        }
        else
        {
            // The factory runs on first resolution, and its result is kept as the singleton for
            // the process.
            services.AddSingleton<ITenantRegistry>(_ => ConfigTenantRegistry.FromConfiguration(configuration));
        }

        // Authenticated identity (ICurrentUser) and the resolved tenant (ITenantContext) both
        // come from the HttpContext; replace any fallback registrations.
        services.RemoveAll<ICurrentUser>();
        // RemoveAll before AddScoped leaves these as the only registrations, so a fallback added
        // earlier cannot win resolution.
        services.RemoveAll<IPosSession>();
        services.RemoveAll<ITenantContext>();
        services.AddScoped<ICurrentUser, HttpContextCurrentUser>();
        services.AddScoped<IPosSession, HttpContextPosSession>();
        services.AddScoped<ITenantContext, HttpContextTenantContext>();

        services
            .AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(o => o.MapInboundClaims = false); // keep short claim names (tenant_id, sub, full_name, …)

        // Depending on IOptions<JwtOptions> means the bearer settings see JwtOptions after binding
        // and post-configuration, including the final SigningKey.
        services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
            .Configure<IOptions<JwtOptions>>((bearer, jwtOpts) =>
            {
                JwtOptions jwt = jwtOpts.Value;
                // The UTF-8 bytes of SigningKey are the symmetric key, so a token validates only
                // if it was signed with exactly these bytes.
                byte[] keyBytes = Encoding.UTF8.GetBytes(jwt.SigningKey);
                // With a one-minute ClockSkew, a token that expired 30 seconds ago still passes,
                // while one that expired 90 seconds ago fails.
                bearer.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidIssuer = jwt.Issuer,
                    ValidateAudience = true,
                    ValidAudience = jwt.Audience,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(keyBytes),
                    ValidateLifetime = true,
                    ClockSkew = TimeSpan.FromMinutes(1),
                    RoleClaimType = "role"
                };
                // SignalR sends the JWT in the query string (it can't set headers over WebSockets).
                // Accept it ONLY for the hub route so the token never leaks into API URLs/logs.
                bearer.Events = new JwtBearerEvents
                {
                    OnMessageReceived = ctx =>
                    {
                        var accessToken = ctx.Request.Query["access_token"];
                        PathString path = ctx.HttpContext.Request.Path;
                        // StartsWithSegments matches "/hub" and "/hub/x" but not "/hubs", so other
                        // routes ignore a query-string token and fall back to the normal header
                        // lookup.
                        if (!string.IsNullOrEmpty(accessToken) && path.StartsWithSegments("/hub"))
                        {
                            ctx.Token = accessToken;
                        }
                        return Task.CompletedTask;
                    },
                    OnTokenValidated = async ctx =>
                    {
                        // Restore: any credential minted before the active restore is dead.
                        var restoreEpoch = ctx.HttpContext.RequestServices.GetService<RestoreTokenEpoch>();
                        // GetService rather than GetRequiredService means the restore check is
                        // skipped entirely when no RestoreTokenEpoch is registered.
                        if (restoreEpoch is not null && restoreEpoch.IsIssuedBeforeRestore(ctx.Principal))
                        {
                            ctx.Fail("Oturum yedekten geri yüklemeden önce açılmış; yeniden giriş yapın.");
                            return;
                        }

                        string? tid = ctx.Principal?.FindFirst("tenant_id")?.Value;
                        // A missing, unparseable or all-zero tenant_id skips the registry check
                        // rather than failing here.
                        if (Guid.TryParse(tid, out Guid tenantId) && tenantId != Guid.Empty)
                        {
                            var registry = ctx.HttpContext.RequestServices.GetRequiredService<ITenantRegistry>();
                            if (registry.Resolve(tenantId) is null)
                            {
                                ctx.Fail("Kiracı bulunamadı veya pasif.");
                                return;
                            }
                        }

                        // User-state cache; Active/Role/PIN must still match the token.
                        // Device tokens skip this gate; they have no user behind them.
                        ClaimsPrincipal? user = ctx.Principal;
                        // The gate needs a sub that parses as a Guid; a token without one skips
                        // the user-state check.
                        if (user is not null &&
                            user.FindFirst("token_use")?.Value != "device" &&
                            Guid.TryParse(user.FindFirst("sub")?.Value, out Guid userId))
                        {
                            var userState = ctx.HttpContext.RequestServices.GetRequiredService<UserStateCache>();
                            // When the cache reports itself disabled, no Active, role or PIN
                            // comparison is done.
                            if (userState.Enabled)
                            {
                                ClaimsPrincipal? previousUser = ctx.HttpContext.User;
                                // HttpContext.User is not yet the token's principal at this point,
                                // so it is swapped in for the lookup; the finally restores the
                                // previous value even if GetAsync throws.
                                ctx.HttpContext.User = user;
                                UserAuthState state;
                                try
                                {
                                    state = await userState.GetAsync(
                                            ctx.HttpContext,
                                            user.FindFirst("tenant_id")?.Value,
                                            userId,
                                            ctx.HttpContext.RequestAborted)
                                        .ConfigureAwait(false);
                                }
                                finally
                                {
                                    ctx.HttpContext.User = previousUser;
                                }

                                // real_role takes precedence over role, and the comparison is
                                // ordinal, so "Admin" and "admin" count as a role change.
                                string? role = user.FindFirst("real_role")?.Value ?? user.FindFirst("role")?.Value;
                                string? pinV = user.FindFirst("pin_v")?.Value;

                                if (!state.Exists || !state.IsActive)
                                {
                                    ctx.Fail("Kullanıcı pasif ya da silinmiş.");
                                    return;
                                }

                                if (!string.Equals(role, state.Role, StringComparison.Ordinal))
                                {
                                    ctx.Fail("Kullanıcının rolü değişti; yeniden giriş yapın.");
                                    return;
                                }

                                // A token with no pin_v claim skips the PIN check; only tokens
                                // that carry a version must match the stored one.
                                if (pinV is not null && !string.Equals(pinV, state.PinVersion, StringComparison.Ordinal))
                                {
                                    ctx.Fail("PIN değişti; yeniden giriş yapın.");
                                    return;
                                }
                            }
                        }

                        // Revoked devices lose access immediately.
                        string? deviceClaim = ctx.Principal?.FindFirst("device_id")?.Value;
                        // Without a parseable device_id, the token is accepted at this point.
                        if (!Guid.TryParse(deviceClaim, out Guid deviceId))
                        {
                            return;
                        }

                        var revocations = ctx.HttpContext.RequestServices.GetRequiredService<DeviceRevocationCache>();
                        // As for the user state: the read runs under the token's principal, so its tenant_id picks the database.
                        ClaimsPrincipal? callerUser = ctx.HttpContext.User;
                        ctx.HttpContext.User = ctx.Principal!;
                        bool revoked;
                        try
                        {
                            revoked = await revocations.IsRevokedAsync(ctx.HttpContext, deviceId, ctx.HttpContext.RequestAborted)
                                .ConfigureAwait(false);
                        }
                        finally
                        {
                            ctx.HttpContext.User = callerUser;
                        }
                        if (revoked)
                        {
                            ctx.Fail("Cihazın erişimi iptal edildi.");
                        }
                    }
                };
            });

        // The DeviceOnly policy admits only authenticated principals whose token_use claim equals
        // "device".
        services.AddAuthorization(o =>
        {
            // Device tokens for device-scoped endpoints.
            o.AddPolicy("DeviceOnly", p => p
                .RequireAuthenticatedUser()
                .RequireClaim("token_use", "device"));
        });

        return services;
    }
}

// Ambient tenant key for background work, carried per async flow.
internal sealed class BackgroundTenantScope : IBackgroundTenantScope
{
    // Null = no tenant scope. Concurrent tasks each set their own scope; the async-local
    // carries it independently per task, no cross-talk.
    private static readonly AsyncLocal<string?> Current = new();

    /// <summary>
    /// Current is static, so every instance reads and writes the same async-local slot.
    /// </summary>
    public string? CurrentTenantKey => Current.Value;

    /// <summary>
    /// Begin is not async, so the assignment stays visible to the caller's flow. The returned
    /// handle remembers the outer key: after Begin("a") then Begin("b"), disposing the inner handle
    /// brings back "a".
    /// </summary>
    public IDisposable Begin(string tenantKey)
    {
        string? previous = Current.Value;
        Current.Value = tenantKey;
        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        private readonly string? _previous;
        private int _disposed;

        public Restore(string? previous) => _previous = previous;

        public void Dispose()
        {
            // Only the first Dispose restores; a repeated Dispose cannot overwrite a scope that
            // began later.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            Current.Value = _previous;
        }
    }
}

/// <summary>Genel amaçlı yetkinlik gerekliliği — derive-only modelin endpoint tarafı.</summary>
public sealed class CapabilityRequirement(string capability) : IAuthorizationRequirement
{
    public string Capability { get; } = capability;
}

/// <summary>
/// Succeeds only for authenticated callers whose role claim names a defined UserRole that has the
/// capability. Any other caller is logged and left unsucceeded, which leads to a forbid unless
/// another handler succeeds.
/// </summary>
public sealed class CapabilityAuthorizationHandler(
    IHttpContextAccessor httpContextAccessor,
    Microsoft.Extensions.Logging.ILogger<CapabilityAuthorizationHandler> logger)
    : AuthorizationHandler<CapabilityRequirement>
{
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly Microsoft.Extensions.Logging.ILogger<CapabilityAuthorizationHandler> _logger = logger;

    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        CapabilityRequirement requirement)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        // Falls back to the mapped NameIdentifier and Role claim types for principals whose claims
        // use the long names.
        string? sub = context.User.FindFirst("sub")?.Value
            ?? context.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        string? roleClaim = context.User.FindFirst("role")?.Value
            ?? context.User.FindFirst(System.Security.Claims.ClaimTypes.Role)?.Value;

        // Enum.TryParse also accepts numeric text such as "99", so IsDefined is what rejects
        // values that name no role.
        if (context.User.Identity?.IsAuthenticated == true
            && Enum.TryParse(roleClaim, ignoreCase: true, out UserRole role)
            && Enum.IsDefined(role)
            && Capabilities.Has(role, requirement.Capability))
        {
            context.Succeed(requirement);
        }
        else
        {
            _logger.LogWarning(
                "Yetki reddedildi: KullanıcıId={UserId}, Rol={Role}, Yetkinlik={Capability}, Metot={Method}, Yol={Path}",
                sub ?? "bilinmiyor",
                roleClaim ?? "bilinmiyor",
                requirement.Capability,
                httpContext?.Request.Method ?? "bilinmiyor",
                httpContext?.Request.Path.Value ?? "bilinmiyor");
        }

        return Task.CompletedTask;
    }
}

/// <summary>
/// Translates a FORBID into the step-up signal when the caller has a manager PIN to authorize
/// with; other forbids get a Turkish problem body. Non-forbidden outcomes go to the default handler.
/// </summary>
public sealed class TurkishAuthorizationMiddlewareResultHandler : IAuthorizationMiddlewareResultHandler
{
    private readonly AuthorizationMiddlewareResultHandler _defaultHandler = new();

    public async Task HandleAsync(
        RequestDelegate next,
        HttpContext context,
        AuthorizationPolicy policy,
        Microsoft.AspNetCore.Authorization.Policy.PolicyAuthorizationResult authorizeResult)
    {
        // Challenges and successes go to the built-in handler; only forbids get the custom
        // responses below.
        if (!authorizeResult.Forbidden)
        {
            await _defaultHandler.HandleAsync(next, context, policy, authorizeResult);
            return;
        }

        if (StepUp.IsPinRequired(context.User))
        {
            await StepUp.PinRequiredResult().ExecuteAsync(context);
            return;
        }

        await Results.Problem(
            detail: "Bu işlem için yetkiniz yok.",
            statusCode: StatusCodes.Status403Forbidden,
            title: "Forbidden",
            type: "forbidden",
            extensions: null).ExecuteAsync(context);
    }
}
