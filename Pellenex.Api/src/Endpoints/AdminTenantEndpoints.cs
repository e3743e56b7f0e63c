using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Persistence.Migrations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Pellenex.Api.Endpoints;

public static class AdminTenantEndpoints
{
    public const string RateLimitPolicy = "TenantProvisionRateLimit";

    public const string PlatformKeyHeader = "X-Platform-Key";

    private const int MinPlatformKeyLength = 32;

    /// <summary>
    /// Codes are lowercase ASCII letters, digits and underscore, 2 to 32 characters, because they
    /// become part of a database name. For example, "acme_01" becomes "pellenex_acme_01". At most
    /// 41 characters, this stays within PostgreSQL's 63-byte identifier limit.
    /// </summary>
    private static readonly Regex CodePattern = new(
        "^[a-z0-9_]{2,32}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static IEndpointRouteBuilder MapAdminTenantEndpoints(this IEndpointRouteBuilder app)
    {
        // Anonymous access is allowed because the platform-key header is the only credential. The
        // policy name must match a policy registered with the rate limiter.
        var group = app.MapGroup("/api/v1/admin/tenants")
            .AllowAnonymous()
            .RequireRateLimiting(RateLimitPolicy);

        group.MapPost("/provision", async (
            ProvisionTenantRequest req,
            HttpContext http,
            IConfiguration config,
            TenantProvisioner provisioner,
            ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            var platformKey = config["TenantControl:PlatformKey"];
            // An unset or short configured key answers 404, so provisioning stays hidden and
            // disabled until a key of at least 32 characters is configured.
            if (string.IsNullOrEmpty(platformKey) || platformKey.Length < MinPlatformKeyLength)
                return Results.NotFound();

            // A missing header becomes an empty string, which still goes through the hashed
            // comparison and fails.
            var suppliedKey = http.Request.Headers[PlatformKeyHeader].ToString();
            if (!KeyMatches(suppliedKey, platformKey))
                return Results.Json(new { error = "Platform anahtarı geçersiz." }, statusCode: StatusCodes.Status401Unauthorized);

            // The target DB name is derived from `Code`; a caller-supplied full DB connection
            // string is therefore unsupported (it could otherwise self-migrate arbitrary databases).
            if (!string.IsNullOrWhiteSpace(req.ConnectionString))
                return Results.BadRequest(new { error = "ConnectionString artık desteklenmiyor; veritabanı sunucu tarafından türetilir." });

            // Validation must come before the database name is derived from Code.
            if (string.IsNullOrWhiteSpace(req.Code) || !CodePattern.IsMatch(req.Code))
                return Results.BadRequest(new { error = "Code zorunlu ve ^[a-z0-9_]{2,32}$ biçiminde olmalı." });

            // The writer is optional. Without it the endpoint answers 400 instead of throwing.
            var writer = http.RequestServices.GetService<ITenantRegistryWriter>();
            var controlCs = config["TenantControl:ConnectionString"];
            if (writer is null || string.IsNullOrWhiteSpace(controlCs))
                return Results.BadRequest(new { error = "Control-plane DB yapılandırılmamış (config modu); onboarding manuel." });

            // TenantId is caller-supplied: generate one when omitted rather than reject.
            var tenantId = req.TenantId == Guid.Empty ? Guid.NewGuid() : req.TenantId;

            var registry = http.RequestServices.GetRequiredService<ITenantRegistry>();
            // Duplicates are checked again through the writer and again when inserting, because
            // another request can register the same id or code between these steps.
            if (registry.Resolve(tenantId) != null || registry.ResolveByCode(req.Code) != null)
                return Results.Conflict(new { error = "Bu tenant kimliği ya da kodu zaten kayıtlı; üzerine yazılamaz." });

            var log = loggerFactory.CreateLogger("Pellenex.Api.Endpoints.AdminTenant");
            try
            {
                // Host and credentials come from the control connection; only the database name is
                // replaced.
                var tenantCs = new NpgsqlConnectionStringBuilder(controlCs)
                {
                    Database = "pellenex_" + req.Code
                }.ConnectionString;

                var existing = await writer.ExistsAsync(tenantId, req.Code, ct);
                if (existing)
                    return Results.Conflict(new { error = "Bu tenant kimliği ya da kodu zaten kayıtlı; üzerine yazılamaz." });

                // The database is created and migrated before registration, so an entry is written
                // only after its database is ready.
                var result = await provisioner.EnsureTenantDatabaseAsync(tenantCs, ct);
                if (!result.Success)
                {
                    log.LogError("Kiracı veritabanı hazırlanamadı (code={Code}): {Error}", req.Code, result.Error);
                    return Results.Problem("Kiracı veritabanı hazırlanamadı.");
                }

                var entry = new TenantRegistryEntry(tenantId, req.Code, req.Name ?? req.Code, tenantCs, null);
                // A false result is the final duplicate guard for concurrent requests.
                var created = await writer.TryCreateAsync(entry, ct);
                if (!created)
                    return Results.Conflict(new { error = "Bu tenant kimliği ya da kodu zaten kayıtlı; üzerine yazılamaz." });
                // Registered, so the first-run rows (first Admin included) can be written in its scope.
                await Pellenex.Api.Bootstrap.FirstRunSeed.SeedAsync(http.RequestServices, entry);

                return Results.Ok(new ProvisionTenantResponse(true, tenantId, result.ScriptsApplied.Count, null));
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Kiracı oluşturma başarısız (code={Code}).", req.Code);
                // Failures answer 400 with a generic message; the exception details go only to the
                // log.
                return Results.Problem("Kiracı oluşturulamadı.", statusCode: StatusCodes.Status400BadRequest);
            }
        });

        return app;
    }

    /// <summary>
    /// Constant-time platform-key comparison: hash both sides first so the comparison is
    /// length-independent and a key-length mismatch cannot leak timing.
    /// </summary>
    private static bool KeyMatches(string supplied, string expected)
    {
        var suppliedHash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(supplied));
        var expectedHash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(expected));
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(suppliedHash, expectedHash);
    }
}

public sealed record ProvisionTenantRequest(
    /// <summary>
    /// Caller-supplied tenant id. When empty, a new id is generated server-side
    /// — mint a fresh guid per provisioning request, since a reused id collides with an existing
    /// tenant row.
    /// </summary>
    Guid TenantId,
    string Code,
    string Name,
    /// <summary>
    /// Unused and unsupported: the tenant database name is derived server-side from <see cref="Code"/>
    /// (<c>pellenex_{code}</c>). A caller-supplied full DB connection string was removed as an abuse
    /// vector — it let an attacker self-migrate any database reachable from the infra secret.
    /// A non-empty value is rejected with 400.
    /// </summary>
    string? ConnectionString = null);

public sealed record ProvisionTenantResponse(bool Success, Guid TenantId, int MigrationsApplied, string? Error);
