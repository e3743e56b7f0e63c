using Pellenex.Api;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Operations;
using Pellenex.Api.Realtime;
using Pellenex.Api.Tls;
using Pellenex.Api.WindowsService;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Connectors;
using Pellenex.Application.Abstractions.Devices;
using Pellenex.Application.Abstractions.Helpdesk;
using Pellenex.Application.Abstractions.Jobs;
using Pellenex.Application.Abstractions.Licensing;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Shifts;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Application.Security;
using Pellenex.Application.Services.Orders;
using Pellenex.Application.Services.Printing;
using Pellenex.Application.Services.Shifts;
using Pellenex.Application.Services.Sync;
using Pellenex.Api.Kitchen;
using Pellenex.Api.Outbox;
using Pellenex.Api.Printing;
using Pellenex.Api.Reservations;
using Pellenex.Api.Guest;
using Pellenex.Api.LanCert;
using Pellenex.Api.RemoteAccess;
using Pellenex.Application.Abstractions.Orders;
using Pellenex.Application.Abstractions.Takeaway;
using Pellenex.Api.Auth;
using Pellenex.Api.Endpoints;
using Pellenex.Api.ClientTelemetry;
using Pellenex.Api.Hosting;
using Pellenex.Api.Catalog;
using Pellenex.Api.Markets;
using Pellenex.Api.Media;
using Pellenex.Api.Mail;
using Pellenex.Api.Admin;
using Pellenex.Api.Auth.StepUp;
using Pellenex.Api.Kiosk;
using Pellenex.Api.Takeaway;
using Pellenex.Infrastructure.Auth;
using Pellenex.Infrastructure.Connectors.Registry;
using Pellenex.Infrastructure.Devices;
using Pellenex.Infrastructure.Helpdesk;
using Pellenex.Infrastructure.Jobs;
using Pellenex.Infrastructure.Licensing;
using Pellenex.Infrastructure.Mail;
using Pellenex.Infrastructure.Media;
using Pellenex.Infrastructure.Reservations;
using Pellenex.Infrastructure.Updates;
using Pellenex.Infrastructure.FileSharing;
using Pellenex.Infrastructure.Mikro;
using Pellenex.Infrastructure.Persistence;
using Pellenex.Infrastructure.Persistence.Repositories;
using Pellenex.Infrastructure.Printing;
using Pellenex.Infrastructure.Realtime;
using Pellenex.Infrastructure.Security;
using Pellenex.Realtime.Auth;
using Pellenex.Realtime.Options;
using Dapper;
using Microsoft.AspNetCore.RateLimiting;
using System.Threading.RateLimiting;
using Serilog;

// CA1416: Windows servisi yalnız Windows hedefinde derlenir.
#pragma warning disable CA1416

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseWindowsService(o => { o.ServiceName = "PellenexApi"; });
builder.Host.UseSerilog((ctx, lc) => lc
    .ReadFrom.Configuration(ctx.Configuration)
    .Enrich.FromLogContext()
    .WriteTo.Console()
    .WriteTo.File(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Pellenex", "logs", "api-.log"),
        rollingInterval: Serilog.RollingInterval.Day,
        retainedFileCountLimit: 14,
        fileSizeLimitBytes: 1073741824,
        shared: true));

builder.Services.AddHttpClient("fiscal-cert", c => c.Timeout = TimeSpan.FromSeconds(120));

// Key-ring can live outside the install tree so an update/rebuild can never strand
// the cookies of staff who are logged in at the moment it applies. Opt-in via
// DataProtection:KeysPath.
builder.Services.AddOptions<Microsoft.AspNetCore.DataProtection.KeyManagement.KeyManagementOptions>()
    .PostConfigure<IConfiguration>((o, cfg) =>
    {
        var keysPath = cfg["DataProtection:KeysPath"];
        if (!string.IsNullOrEmpty(keysPath))
        {
            o.XmlRepository = new Microsoft.AspNetCore.DataProtection.Repositories.FileSystemXmlRepository(
                new DirectoryInfo(keysPath), Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
        }
    });

builder.Services.AddScoped<DatabaseBackupService>();
builder.Services.AddScoped<IDatabaseBackupService>(sp => sp.GetRequiredService<DatabaseBackupService>());

builder.Services.AddDbContext<PellenexDbContext>();
builder.Services.AddInfrastructureAuth();
builder.Services.AddInfrastructureConnectors();
// Single fiscal engine + mock/canary driver, and the per-tenant Mock guard.
builder.Services.AddFiscal();
builder.Services.AddScoped<Pellenex.Application.Abstractions.Fiscal.IMockDriverGuard, Pellenex.Api.Fiscal.MockDriverGuard>();
builder.Services.AddScoped<Pellenex.Application.Abstractions.User.ICurrentUser, Pellenex.Api.Auth.HttpCurrentUser>();
builder.Services.AddScoped<Pellenex.Application.Abstractions.ILicenseService, Pellenex.Api.Auth.HttpLicenseService>();
builder.Services.AddScoped<Pellenex.Application.Abstractions.Tenancy.IRequestTenant, Pellenex.Api.Tenancy.HttpRequestTenant>();
builder.Services.AddScoped<IUnitOfWork, UnitOfWork>();
builder.Services.AddSingleton<IOrderBroadcaster, SignalROrderBroadcaster>();
builder.Services.AddHostedService<OutboxProcessor>();
builder.Services.PostConfigure<OutboxProcessorOptions>(o =>
    builder.Configuration.GetSection("Outbox").Bind(o));
builder.Services.AddPellenexPrinting();
builder.Services.PostConfigure<ReceiptPrintOptions>(o => builder.Configuration.GetSection("Receipt").Bind(o));
builder.Services.AddSingleton<PrinterHealthRegistry>();
builder.Services.Configure<ReferenceCatalogOptions>(
    o => builder.Configuration.GetSection("ReferenceCatalog").Bind(o));
builder.Services.AddHostedService<ReferenceCatalogService>();
builder.Services.PostConfigure<UpdateOptions>(o => builder.Configuration.GetSection("Update").Bind(o));
builder.Services.PostConfigure<InstallationReportOptions>(
    o => builder.Configuration.GetSection("Licensing:InstallationReport").Bind(o));
builder.Services.AddHostedService<PrintingWorker>();
builder.Services.PostConfigure<PrintingWorkerOptions>(
    o => builder.Configuration.GetSection("Printing:Worker").Bind(o));
builder.Services.AddHostedService<BackupSchedulerService>();
builder.Services.AddHostedService<RestoreDirtyBannerCleanupService>();
builder.Services.AddHostedService<KioskRateLimitCleanupService>();
// A failed schema bring-up must not kill the process; MigrationStartupState holds the
// outcome and /health reports it.
builder.Services.AddSingleton<MigrationStartupState>();
builder.Services.AddHostedService<MigrationRecoveryService>();
builder.Services.AddHostedService<Pellenex.Infrastructure.Jobs.MonthlyInvoicingHostedService>();
builder.Services.AddHostedService<Pellenex.Infrastructure.Sync.SyncKernelHostedService>();
// Validates CurrentSchemaVersion against the on-disk .sql set at boot.
builder.Services.AddHostedService<SchemaContractProbe>();
builder.Services.AddHostedService<TakeawayOutboxService>();
builder.Services.PostConfigure<ReservationRetentionOptions>(
    o => builder.Configuration.GetSection("Reservations").Bind(o));
builder.Services.AddHostedService<ReservationRetentionService>();
builder.Services.AddHostedService<AutoCloseShiftService>();
builder.Services.AddHostedService<RateLimitCleanupService>();
builder.Services.AddHostedService<StaffPinRateLimitCleanupService>();
builder.Services.AddHostedService<SyncCleanupService>();
builder.Services.AddScoped<ITenantSeeder, ExampleTenantConnectorSeed>();
builder.Services.AddSignalR(o =>
{
    o.EnableDetailedErrors = builder.Environment.IsDevelopment();
    o.AddFilter<MaintenanceHubFilter>();
});

builder.Services.Configure<TlsOptions>(builder.Configuration.GetSection(TlsOptions.SectionName));
LanCertSetup.AddLanCertInfra(builder.Services);
if (!string.IsNullOrWhiteSpace(builder.Configuration.GetConnectionString("Default")))
    builder.Services.AddHostedService<BranchPersistenceCapacityService>();

builder.Services.AddAuthorization(o =>
{
    o.AddPolicy("Management", p => p.RequireRole("Manager", "Admin"));
    foreach (string capability in Capabilities.All)
    {
        o.AddPolicy(
            "cap:" + capability,
            p =>
            {
                p.RequireAuthenticatedUser();
                p.AddRequirements(new Pellenex.Api.Auth.CapabilityRequirement(capability));
            });
    }
});
builder.Services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    o.AddPolicy("DevicePairRateLimit", context =>
        RateLimitPartition.GetFixedWindowLimiter(
            ClientIp(context),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 10,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0
            }));
    o.AddPolicy("LicenseOnlineRateLimit", context =>
        RateLimitPartition.GetFixedWindowLimiter(
            "license-online:" + ClientIp(context),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 10,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0
            }));
    o.AddPolicy("DeviceTokenRateLimit", context =>
        RateLimitPartition.GetFixedWindowLimiter(
            ClientIp(context),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 10,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0
            }));
    // Yönetici QR onayı: IP başına 10/dk.
    o.AddPolicy("ApprovalRateLimit", context =>
        RateLimitPartition.GetFixedWindowLimiter(
            ClientIp(context),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 10,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0
            }));
    o.AddPolicy("RememberLoginRateLimit", context =>
        RateLimitPartition.GetFixedWindowLimiter(
            "remember:" + ClientIp(context),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = builder.Configuration.GetValue<int>("Auth:RememberLoginPermitPerMinute", 20),
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0
            }));
    // Step-up şifre onayı: kullanıcı (yoksa IP) başına.
    o.AddPolicy("StepUpRateLimit", context =>
    {
        var subject = context.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
            ?? context.User.FindFirst("sub")?.Value
            ?? ClientIp(context);
        return RateLimitPartition.GetFixedWindowLimiter(
            "step-up:" + subject,
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 10,
                Window = TimeSpan.FromMinutes(5),
                QueueLimit = 0
            });
    });
    o.AddPolicy("KioskOrderRateLimit", context =>
    {
        var subject = context.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
            ?? context.User.FindFirst("sub")?.Value
            ?? ClientIp(context);
        return RateLimitPartition.GetFixedWindowLimiter(
            "kiosk-order:" + subject,
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 10,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0
            });
    });
    o.OnRejected = async (rejected, ct) =>
    {
        var http = rejected.HttpContext;
        http.Response.StatusCode = StatusCodes.Status429TooManyRequests;
        if (http.Request.Path.StartsWithSegments("/api/v1/kiosk"))
        {
            http.Response.Headers.RetryAfter = "60";
            await Results.Problem("Çok sık sipariş denendi. Lütfen kasaya başvurun.", statusCode: StatusCodes.Status429TooManyRequests, title: "Too many requests").ExecuteAsync(http);
        }
    };
    o.AddPolicy("TenantProvisionRateLimit", context =>
        RateLimitPartition.GetFixedWindowLimiter(
            "tenant-provision:" + ClientIp(context),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 5,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0
            }));
    o.AddPolicy("OwnPinChangeRateLimit", context =>
    {
        var subject = context.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
            ?? context.User.FindFirst("sub")?.Value
            ?? ClientIp(context);
        return RateLimitPartition.GetFixedWindowLimiter(
            "own-pin:" + subject,
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 10,
                Window = TimeSpan.FromMinutes(5),
                QueueLimit = 0
            });
    });
});

// Enum'ları istemciye isim (string) olarak ver.
builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(o =>
    o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));
builder.Services.AddSwaggerGen(o =>
{
    o.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo { Title = "Pellenex API", Version = "v1" });
    o.AddSecurityDefinition("Bearer", new Microsoft.OpenApi.Models.OpenApiSecurityScheme
    {
        Name = "Authorization",
        Type = Microsoft.OpenApi.Models.SecuritySchemeType.Http,
        Scheme = "bearer",
        BearerFormat = "JWT",
        In = Microsoft.OpenApi.Models.ParameterLocation.Header,
        Description = "JWT token. POST /api/v1/auth/pin-login → token."
    });
    o.AddSecurityRequirement(new Microsoft.OpenApi.Models.OpenApiSecurityRequirement
    {
        [new Microsoft.OpenApi.Models.OpenApiSecurityScheme
        {
            Reference = new Microsoft.OpenApi.Models.OpenApiReference
            {
                Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme,
                Id = "Bearer"
            }
        }] = Array.Empty<string>()
    });
});

builder.Services.AddSingleton(sp => new Pellenex.Infrastructure.Updates.UpdateService(
    Pellenex.Infrastructure.Updates.UpdateService.CreateHttpClient(),
    sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<Pellenex.Infrastructure.Updates.UpdateOptions>>(),
    sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<Pellenex.Infrastructure.Licensing.LicenseOnlineOptions>>(),
    () => sp.GetRequiredService<ILicenseService>().AppVersion,
    sp.GetRequiredService<Pellenex.Infrastructure.Updates.IUpdateInstallGate>(),
    sp.GetRequiredService<Pellenex.Infrastructure.Updates.IUpdateLauncher>(),
    null,
    null,
    sp.GetRequiredService<ILogger<Pellenex.Infrastructure.Updates.UpdateService>>()));

// Periyodik kurulum raporu.
builder.Services.AddSingleton(sp => new Pellenex.Infrastructure.Licensing.InstallationReporter(
    Pellenex.Infrastructure.Licensing.LicenseOnlineActivator.CreateHttpClient(),
    sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<Pellenex.Infrastructure.Licensing.InstallationReportOptions>>(),
    sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<Pellenex.Infrastructure.Licensing.LicenseOnlineOptions>>(),
    sp.GetRequiredService<ILicenseService>(),
    sp.GetRequiredService<ILicenseRequestStore>(),
    sp.GetRequiredService<Pellenex.Infrastructure.Licensing.IInstallationFactsProvider>(),
    sp.GetRequiredService<ILogger<Pellenex.Infrastructure.Licensing.InstallationReporter>>(),
    sp.GetRequiredService<Pellenex.Infrastructure.Updates.UpdateService>()));

var app = builder.Build();

app.UseMiddleware<TenantPlanRevalidationMiddleware>();
app.UseMiddleware<HostAppCertificationMiddleware>();
// Cihaz tokenları yalnız /api/v1/devices/me ucunda kullanılabilir.
app.Use(async (context, next) =>
{
    if (string.Equals(context.User.FindFirst("token_use")?.Value, "device", StringComparison.Ordinal)
        && !context.Request.Path.StartsWithSegments("/api/v1/devices/me"))
    {
        await Results.Problem("Cihaz tokenı bu uçta kullanılamaz.",
            statusCode: StatusCodes.Status403Forbidden, title: "Forbidden").ExecuteAsync(context);
        return;
    }
    await next(context);
});
app.UseSwagger();
app.UseSwaggerUI();
app.UseRateLimiter();

app.MapPost("/api/v1/admin/backup", async (DatabaseBackupService svc, CancellationToken ct) =>
{
    var r = await svc.CreateAsync(ct);
    return r.IsSuccess
        ? Results.File(r.Value, "application/octet-stream", Path.GetFileName(r.Value))
        : ResultProblemMapper.ToProblem(r.Error);
});
app.MapGet("/api/v1/admin/version", () => Results.Ok(new
{
    Component = "PellenexApi",
    Version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0",
    State = "running"
}));
// /health: veritabanı, migration, outbox, yazdırma ve senkron durumu JSON olarak;
// migration başarısızsa 503.
app.MapGet("/health", async (
    [Microsoft.AspNetCore.Mvc.FromServices] Microsoft.Extensions.DependencyInjection.IServiceScopeFactory scopes,
    [Microsoft.AspNetCore.Mvc.FromServices] Pellenex.Application.Abstractions.Tenancy.ITenantRegistry registry,
    [Microsoft.AspNetCore.Mvc.FromServices] Pellenex.Application.Abstractions.Tenancy.IBackgroundTenantScope backgroundTenant,
    [Microsoft.AspNetCore.Mvc.FromServices] Pellenex.Api.Bootstrap.MigrationStartupState migrationState,
    [Microsoft.AspNetCore.Mvc.FromServices] Pellenex.Application.Services.Printing.PrinterHealthRegistry printerHealth,
    CancellationToken ct) =>
{
    // Multi-tenant: counts are gathered per tenant and summed.
    var database = "ok";
    var outboxBacklog = 0;
    var printCounts = new Dictionary<string, int>(StringComparer.Ordinal);
    var alertCounts = new Dictionary<string, int>(StringComparer.Ordinal);
    var syncEnabled = app.Configuration.GetValue<bool>("Sync:AllowUnsafeMultiBranch");
    var syncHealth = new List<Pellenex.Application.Abstractions.Sync.SyncHealthSnapshot>();
    try
    {
        foreach (var tenant in registry.All)
        {
            using (backgroundTenant.Begin(tenant.Code))
            {
                await using var scope = scopes.CreateAsyncScope();
                var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
                await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct);
                try
                {
                    outboxBacklog += await uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
                        @"SELECT COUNT(*)::int FROM outbox_messages
                      WHERE tenant_id = @TenantId AND realtime_dispatched_at_utc IS NULL",
                        new { TenantId = tenant.TenantId }, transaction: uow.Transaction, cancellationToken: ct));
                    // Per-status counts. Bounded: is_deleted-filtered, no payload.
                    var printRows = await uow.Connection.QueryAsync<(string Status, int Count)>(new CommandDefinition(
                        @"SELECT status AS Status, COUNT(*)::int AS Count FROM print_jobs
                      WHERE tenant_id = @TenantId AND is_deleted = false
                        AND status IN ('Queued', 'Sending', 'Uncertain', 'Failed', 'NoPrinter') GROUP BY status",
                        new { TenantId = tenant.TenantId }, transaction: uow.Transaction, cancellationToken: ct));
                    foreach (var row in printRows)
                        printCounts[row.Status] = printCounts.GetValueOrDefault(row.Status) + row.Count;
                    var alerts = await scope.ServiceProvider.GetRequiredService<IPrintJobRepository>()
                        .CountAlertsAsync(null, System.DateTime.UtcNow, ct);
                    foreach (var status in Pellenex.Domain.Printing.PrintJobAlerts.Statuses)
                        alertCounts[status] = alertCounts.GetValueOrDefault(status) + alerts.GetValueOrDefault(status);
                }
                finally
                {
                    await uow.RollbackAsync(CancellationToken.None);
                }
                // Sync health per tenant, read after the outbox transaction has ended.
                if (syncEnabled)
                    syncHealth.Add(await scope.ServiceProvider
                        .GetRequiredService<Pellenex.Application.Abstractions.Sync.ISyncStore>().GetHealthAsync(ct));
            }
        }
    }
    catch (Exception ex)
    {
        database = "error";
        app.Logger.LogWarning(ex, "Health veritabanı kontrolü başarısız.");
    }

    var migrationHealthy = !migrationState.Failed;
    return Results.Json(new
    {
        Ok = database == "ok" && migrationHealthy,
        Now = DateTime.UtcNow,
        Database = database,
        // A failed schema bootstrap leaves the branch running but half-broken; surface it here.
        Migration = new { Ok = migrationHealthy, Error = migrationState.Error },
        OutboxBacklog = outboxBacklog,
        PrintJobs = new
        {
            Queued = printCounts.GetValueOrDefault("Queued"),
            Sending = printCounts.GetValueOrDefault("Sending"),
            Uncertain = alertCounts.GetValueOrDefault("Uncertain"),
            Failed = alertCounts.GetValueOrDefault("Failed"),
            NoPrinter = alertCounts.GetValueOrDefault("NoPrinter"),
            AlertWindowHours = (int)Pellenex.Domain.Printing.PrintJobAlerts.Window.TotalHours,
            RegisteredButNotListed = printerHealth.DownCount
        },
        // Sync backlog summed across tenants; only reported when sync is enabled.
        Sync = syncEnabled ? new
        {
            InboxPending = syncHealth.Sum(s => s.InboxPending),
            InboxBlocked = syncHealth.Sum(s => s.InboxBlocked),
            InboxQuarantined = syncHealth.Sum(s => s.InboxQuarantined),
            InboxRejected = syncHealth.Sum(s => s.InboxRejected),
            OutboxPending = syncHealth.Sum(s => s.OutboxPending),
            OutboxRejected = syncHealth.Sum(s => s.OutboxRejected),
            // Feed errors of the tenants whose feed has a state.
            FeedErrors = syncHealth.Where(s => s.FeedState is not null)
                .Select(s => s.FeedError).ToList()
        } : null
    }, statusCode: migrationHealthy ? StatusCodes.Status200OK : StatusCodes.Status503ServiceUnavailable);
});
app.UseRouting();
app.UseMiddleware<RestoreDirtyBannerMiddleware>();
app.Lifetime.ApplicationStopping.Register(TrafficDrainState.BeginDrain);
var realtimeOpts = new RealtimeServerOptions();
builder.Configuration.GetSection(RealtimeServerOptions.SectionName).Bind(realtimeOpts);

var tlsOpts = TlsOptions.Get(builder.Configuration);

app.UseLanCertReload();
{
    var lanHolder = app.Services.GetService<CertHolder>();
    var certificateForKestrel = lanHolder?.Certificate;
    if (certificateForKestrel == null)
        app.Logger.LogWarning("LAN TLS sertifikası bulunamadı.");

    builder.WebHost.ConfigureKestrel(kestrel =>
    {
        var realtimeUri = new System.Uri(
            realtimeOpts.ListenUrl
                .Replace("://+", "://0.0.0.0")
                .Replace("://*", "://0.0.0.0"));
        var realtimeHost = realtimeUri.Host;
        if (realtimeHost is "0.0.0.0" or "[::]")
            kestrel.ListenAnyIP(realtimeUri.Port);
        else if (realtimeUri.IsLoopback)
            kestrel.ListenLocalhost(realtimeUri.Port);
        else
            kestrel.Listen(System.Net.IPAddress.Parse(realtimeUri.Host), realtimeUri.Port);

        kestrel.ListenAnyIP(tlsOpts.HttpsPort, listen =>
        {
            if (lanHolder is null)
                listen.UseHttps(certificateForKestrel!);
            else
                listen.UseLanCertHttps(lanHolder);
        });
        GuestMenuHosting.ConfigureGuestListener(kestrel, builder.Configuration);
        RemoteAccessSetup.ConfigureListener(kestrel, builder.Configuration);
    });
}

app.MapPellenexApiEndpoints();
app.MapPellenexSignalRHubs();
await app.RunAsync();

static string ClientIp(HttpContext context) =>
    context.Connection.RemoteIpAddress?.ToString() ?? "bilinmeyen-ip";

public partial class Program
{
}
