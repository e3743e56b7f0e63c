/*
 * Configures and runs the API host as a Windows service. Extra settings files are layered onto
 * configuration first. Then logging, data protection, module services, background workers,
 * authorization policies, rate limiters and Swagger are registered, and Kestrel gets listeners for
 * the realtime URL, the HTTPS port and the guest and remote-access channels. After the build, a
 * pending restore is applied, migrations run and first-run rows are seeded per tenant, in that
 * order, before the middleware pipeline and endpoints are set up. /health walks every registered
 * tenant and sums its counts. ClientIp supplies the IP partition key that the rate limiters use
 * directly or as a fallback.
 */
using Pellenex.Api;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Operations;
using Pellenex.Api.Tls;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Application.Security;
using Pellenex.Application.Services.Printing;
using Pellenex.Application.Services.Sync;
using Pellenex.Api.Outbox;
using Pellenex.Api.Printing;
using Pellenex.Api.Reservations;
using Pellenex.Api.Guest;
using Pellenex.Api.LanCert;
using Pellenex.Api.RemoteAccess;
using Pellenex.Api.Auth;
using Pellenex.Api.Endpoints;
using Pellenex.Infrastructure.Licensing;
using Pellenex.Infrastructure.Updates;
using Pellenex.Infrastructure.Security;
using Pellenex.Realtime.Options;
using Pellenex.Api.Installation;
using Pellenex.Api.Support;
using Pellenex.Api.WebMenu;
using Pellenex.Application.Abstractions.Printing;
using Pellenex.Application.DependencyInjection;
using Pellenex.Application.Services.Ai;
using Pellenex.Application.Fiscal.Tsm;
using Pellenex.Application.Services.Identity;
using Pellenex.Infrastructure.DependencyInjection;
using Pellenex.Integrations.Mikro;
using Pellenex.Integrations.Trendyol;
using Pellenex.Integrations.Yemeksepeti;
using Pellenex.Persistence.DependencyInjection;
using Pellenex.Realtime.DependencyInjection;
using Pellenex.Sync.DependencyInjection;
using Microsoft.AspNetCore.SignalR;
using Dapper;
using Microsoft.AspNetCore.RateLimiting;
using System.Threading.RateLimiting;
using Serilog;

// CA1416: Windows servisi yalnız Windows hedefinde derlenir.
#pragma warning disable CA1416

var builder = WebApplication.CreateBuilder(args);
// The guest-menu switch is kept in its settings file (POST qr-menu/enabled); read here, it applies after the restart.
builder.Configuration.AddJsonFile(GuestMenuSettingsStore.ResolvePath(builder.Configuration), optional: true);
// So are LanCert:Enabled and RemoteAccess:Enabled, from the network settings file that PUT devices/network writes.
NetworkSettingsStore.AddToConfiguration(builder.Configuration, NetworkSettingsStore.ResolvePath(builder.Configuration), out _);

// When the process runs under the service control manager it uses this service name; started any
// other way, the host runs as a normal console process.
builder.Host.UseWindowsService(o => { o.ServiceName = "PellenexApi"; });
// Sinks come from configuration, plus the console and a daily rolling file under the machine-wide
// application data folder. Each file is capped at 1 GiB (1073741824 bytes) and 14 files are
// retained. shared: true lets more than one process write to the same file.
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

// Named client with a 120-second timeout; consumers get it from IHttpClientFactory by the name
// fiscal-cert.
builder.Services.AddHttpClient("fiscal-cert", c => c.Timeout = TimeSpan.FromSeconds(120));

// Key-ring can live outside the install tree so an update/rebuild can never strand
// the cookies of staff who are logged in at the moment it applies. Opt-in via
// DataProtection:KeysPath.
builder.Services.AddOptions<Microsoft.AspNetCore.DataProtection.KeyManagement.KeyManagementOptions>()
    .PostConfigure<IConfiguration>((o, cfg) =>
    {
        // Read when the options are built, from the final configuration, so the settings files
        // added above can also supply this key.
        var keysPath = cfg["DataProtection:KeysPath"];
        // When the value is empty or missing, the key repository that AddDataProtection picks by
        // default stays in place.
        if (!string.IsNullOrEmpty(keysPath))
        {
            // Keys persist as XML files in that directory; with the null logger factory,
            // repository messages are not logged.
            o.XmlRepository = new Microsoft.AspNetCore.DataProtection.Repositories.FileSystemXmlRepository(
                new DirectoryInfo(keysPath), Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
        }
    });

// The concrete type is registered once and the interface is forwarded to it, so both resolve to
// the same instance within a scope; the backup endpoint below injects the concrete type.
builder.Services.AddScoped<DatabaseBackupService>();
builder.Services.AddScoped<IDatabaseBackupService>(sp => sp.GetRequiredService<DatabaseBackupService>());
builder.Services.Configure<BackupOptions>(builder.Configuration.GetSection(BackupOptions.SectionName));

// The key-repository post-configure above applies to the data protection added here, whatever the
// order of the calls.
builder.Services.AddDataProtection();
// Module registrations; each extension adds its own services, options and workers to the same
// container, and some take configuration for their settings.
builder.Services.AddPellenexInfrastructure(builder.Configuration);
builder.Services.AddPellenexApplication();
builder.Services.AddPellenexPersistence(builder.Configuration);
builder.Services.AddPellenexApiAuth(builder.Configuration);
builder.Services.AddPellenexRealtimeServer(builder.Configuration);
builder.Services.AddPellenexSync(builder.Configuration);
builder.Services.AddPellenexTrendyol(builder.Configuration).AddPellenexTrendyolWorkers();
builder.Services.AddPellenexYemeksepeti().AddPellenexYemeksepetiWorkers();
builder.Services.AddPellenexMikro().AddPellenexMikroWorkers();
builder.Services.AddPellenexRestore();
builder.Services.AddSupport(builder.Configuration);
builder.Services.AddWebMenu(builder.Configuration);
// Singleton, so whatever it tracks lasts for the life of the process and is shared by all
// requests.
builder.Services.AddSingleton<PinAttemptGuard>();
builder.Services.AddScoped<AdminSeeder>();
// Both key stores are singletons; the Raltetra client factory below reads the license store to
// decide whether a key is present.
builder.Services.AddSingleton<IAiKeyStore, FileAiKeyStore>();
builder.Services.AddSingleton<ILicenseKeyStore, FileLicenseKeyStore>();
builder.Services.AddHttpClient<IAnthropicMessagesClient, AnthropicMessagesClient>(c =>
{
    // Uses the configured base URL when Ai:AnthropicBaseUrl is set. Trimming and then appending
    // one slash leaves exactly one trailing slash, so relative request paths resolve under the
    // base path and don't replace its last segment; for example, a base ending in v1// becomes
    // v1/.
    c.BaseAddress = new Uri((builder.Configuration["Ai:AnthropicBaseUrl"] ?? "https://api.anthropic.com").TrimEnd('/') + "/");
    c.Timeout = TimeSpan.FromSeconds(120);
});
// Built once, as a singleton.
builder.Services.AddSingleton<IRaltetraAiClient>(sp =>
{
    // GetService returns null when no license store is registered; the key check below then yields
    // false.
    var keys = sp.GetService<ILicenseKeyStore>();
    // An HttpClient is created only when Ai:BaseUrl parses as an absolute URI; otherwise the
    // client receives null.
    var http = Uri.TryCreate(builder.Configuration["Ai:BaseUrl"], UriKind.Absolute, out var u)
        ? new HttpClient { BaseAddress = u, Timeout = TimeSpan.FromSeconds(120) } : null;
    // The last argument is a delegate, so the stored license key is re-read each time the client
    // invokes it, not once at startup. A null, empty or whitespace key counts as absent.
    return new Pellenex.Api.Ai.RaltetraAiClient(http, sp.GetRequiredService<ILanLicenseTokenSource>(),
        () => !string.IsNullOrWhiteSpace(keys?.Load()));
});
builder.Services.AddSingleton<IUpdateLauncher, ProcessUpdateLauncher>();
builder.Services.AddSingleton<IUpdateInstallGate, FiscalUpdateGate>();
builder.Services.AddSingleton<IInstallationFactsProvider, InstallationFactsProvider>();
// One dispatcher instance per process, alongside the hosted OutboxProcessor.
builder.Services.AddSingleton<OutboxDispatcher>();
builder.Services.AddHostedService<OutboxProcessor>();
// PostConfigure runs after every Configure call, so the bound Outbox section overrides defaults
// set in code. The Receipt, Update, InstallationReport, Printing:Worker and Reservations bindings
// below use the same pattern.
builder.Services.PostConfigure<OutboxProcessorOptions>(o =>
    builder.Configuration.GetSection("Outbox").Bind(o));
// One TcpPrinterTransportFactory singleton backs both IReceiptTransportFactory and IPrinterProbe,
// so probes and receipt transports come from the same instance.
builder.Services.AddSingleton<TcpPrinterTransportFactory>();
builder.Services.AddSingleton<IReceiptTransportFactory>(sp => sp.GetRequiredService<TcpPrinterTransportFactory>());
builder.Services.AddSingleton<IPrinterProbe>(sp => sp.GetRequiredService<TcpPrinterTransportFactory>());
builder.Services.AddSingleton<PrinterHealthNotifier>();
builder.Services.PostConfigure<ReceiptPrintOptions>(o => builder.Configuration.GetSection("Receipt").Bind(o));
builder.Services.Configure<Pellenex.Api.Catalog.ReferenceCatalogOptions>(
    o => builder.Configuration.GetSection("ReferenceCatalog").Bind(o));
builder.Services.AddHostedService<Pellenex.Api.Catalog.ReferenceCatalogService>();
builder.Services.PostConfigure<UpdateOptions>(o => builder.Configuration.GetSection("Update").Bind(o));
builder.Services.PostConfigure<InstallationReportOptions>(
    o => builder.Configuration.GetSection("Licensing:InstallationReport").Bind(o));
builder.Services.AddHostedService<PrintJobWorker>();
builder.Services.PostConfigure<PrintingWorkerOptions>(
    o => builder.Configuration.GetSection("Printing:Worker").Bind(o));
// A failed schema bring-up must not kill the process; MigrationStartupState holds the
// outcome and /health reports it (RunMigrationsIfEnabledAsync below).
builder.Services.AddPellenexStartupMigrations();
builder.Services.PostConfigure<ReservationRetentionOptions>(
    o => builder.Configuration.GetSection("Reservations").Bind(o));
builder.Services.AddHostedService<ReservationRetentionWorker>();
builder.Services.AddHostedService<AutoCloseShiftService>();
builder.Services.AddHostedService<Pellenex.Api.Guest.QrOrderExpiryWorker>();
builder.Services.AddHostedService<SyncCleanupService>();
builder.Services.AddHostedService<UpdateWorker>();
// The Tsm section binds under TsmOptions.SectionName and the HQ operations section under its own
// name.
builder.Services.Configure<TsmOptions>(builder.Configuration.GetSection(TsmOptions.SectionName));
builder.Services.Configure<HqOperationsOptions>(builder.Configuration.GetSection(HqOperationsOptions.SectionName));
// TsmOptions is also registered as a plain value. IOptions.Value is computed once, so consumers of
// the raw type see the configuration as it was at first resolution.
builder.Services.AddSingleton(sp => sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<TsmOptions>>().Value);
// Typed client with a 30-second timeout, shorter than the 120 seconds used by the fiscal-cert and
// AI clients.
builder.Services.AddHttpClient<ITsmClient, TsmHttpClient>(c => c.Timeout = TimeSpan.FromSeconds(30));
builder.Services.AddSingleton<ITsmSecretProtector, TsmSecretProtector>();
builder.Services.AddScoped<IFiscalBackgroundSession, FiscalBackgroundSession>();
builder.Services.AddScoped<TsmFiscalService>();
builder.Services.AddScoped<TsmSettingsService>();
builder.Services.AddScoped<TsmPollService>();
builder.Services.AddHostedService<TsmWorker>();
// Detailed hub errors are sent only in Development. MaintenanceHubFilter is a global hub filter
// that wraps every hub method invocation.
builder.Services.AddSignalR(o =>
{
    o.EnableDetailedErrors = builder.Environment.IsDevelopment();
    o.AddFilter<MaintenanceHubFilter>();
});

builder.Services.AddLanCertInfra(builder.Configuration);
builder.Services.AddRemoteAccess(builder.Configuration, builder.Environment);

builder.Services.AddAuthorization(o =>
{
    // Either role satisfies Management.
    o.AddPolicy("Management", p => p.RequireRole("Manager", "Admin"));
    // One policy per capability, named cap: plus the capability; for example, capability x gives
    // policy cap:x. Endpoints refer to policies by that string, so a capability that is not in
    // Capabilities.All has no policy to resolve.
    foreach (string capability in Capabilities.All)
    {
        o.AddPolicy(
            "cap:" + capability,
            p =>
            {
                // Both requirements must pass: the caller must be signed in, and the capability
                // requirement's handler must also succeed.
                p.RequireAuthenticatedUser();
                p.AddRequirements(new Pellenex.Api.Auth.CapabilityRequirement(capability));
            });
    }
});
builder.Services.AddRateLimiter(o =>
{
    // This 429 status applies to every policy below. OnRejected adds a body only for kiosk paths.
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Every policy here is a fixed window with QueueLimit 0, so a request over the limit is
    // rejected at once instead of waiting. Device pairing allows 10 per minute, keyed by the bare
    // client IP.
    o.AddPolicy("DevicePairRateLimit", context =>
        RateLimitPartition.GetFixedWindowLimiter(
            ClientIp(context),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 10,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0
            }));
    // Online license calls allow 10 per minute, keyed by the client IP with a license-online:
    // prefix.
    o.AddPolicy("LicenseOnlineRateLimit", context =>
        RateLimitPartition.GetFixedWindowLimiter(
            "license-online:" + ClientIp(context),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 10,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0
            }));
    // Device token requests allow 10 per minute per client IP.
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
    // The permit count comes from Auth:RememberLoginPermitPerMinute and defaults to 20. The
    // options factory runs when a partition is first created, so the value read at that moment
    // applies to that partition.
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
        // The partition key is the user id claim, then the sub claim, then the client IP.
        // Signed-in callers get their own bucket wherever they connect from, while anonymous
        // callers share one bucket per IP. The limit is 10 tries per 5 minutes.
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
    // Same subject fallback as step-up, with 10 kiosk orders per minute.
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
    // Only kiosk paths get Retry-After 60, which matches the one-minute window, and a problem
    // body. Every other rejection keeps only the 429 status with an empty body.
    o.OnRejected = async (rejected, ct) =>
    {
        var http = rejected.HttpContext;
        http.Response.StatusCode = StatusCodes.Status429TooManyRequests;
        // StartsWithSegments matches whole segments, so /api/v1/kiosk/orders matches but
        // /api/v1/kioskx does not.
        if (http.Request.Path.StartsWithSegments("/api/v1/kiosk"))
        {
            http.Response.Headers.RetryAfter = "60";
            await Results.Problem("Çok sık sipariş denendi. Lütfen kasaya başvurun.", statusCode: StatusCodes.Status429TooManyRequests, title: "Too many requests").ExecuteAsync(http);
        }
    };
    // Tenant provisioning is stricter: 5 per minute per client IP.
    o.AddPolicy("TenantProvisionRateLimit", context =>
        RateLimitPartition.GetFixedWindowLimiter(
            "tenant-provision:" + ClientIp(context),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 5,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0
            }));
    // Changing one's own PIN allows 10 per 5 minutes per user, falling back to the client IP when
    // no user claim is present.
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
// After AddRateLimiter: its 429 handler for /guest wraps the one set above.
builder.Services.AddPellenexGuestMenu(builder.Configuration);

// Enum'ları istemciye isim (string) olarak ver.
builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(o =>
    o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));
builder.Services.AddEndpointsApiExplorer();
// A bearer scheme is defined and added as a global requirement, so the Swagger UI sends the token
// with every call it makes.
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
    // Bearer schemes carry no scopes, hence the empty array.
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

// Built by hand, with its own HttpClient from CreateHttpClient. The app version is a delegate that
// resolves ILicenseService when the delegate is called, not at construction. This singleton is the
// instance InstallationReporter receives below.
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

// Forwarding the hosted service to the singleton makes the running background instance the same
// object that other services resolve, not a second copy.
builder.Services.AddHostedService(sp => sp.GetRequiredService<Pellenex.Infrastructure.Licensing.InstallationReporter>());

// Read directly from configuration at startup, so a change to the realtime listen URL takes effect
// only after a restart.
var realtimeOpts = new RealtimeServerOptions();
builder.Configuration.GetSection(RealtimeServerOptions.SectionName).Bind(realtimeOpts);

var tlsOpts = TlsOptions.Get(builder.Configuration);

builder.WebHost.ConfigureKestrel(kestrel =>
{
    // The LAN certificate is chosen per handshake; without one CertHolder serves the
    // self-signed fallback.
    var lanHolder = kestrel.ApplicationServices.GetRequiredService<CertHolder>();
    var realtimeUri = new System.Uri(
        realtimeOpts.ListenUrl
            .Replace("://+", "://0.0.0.0")
            .Replace("://*", "://0.0.0.0"));
    var realtimeHost = realtimeUri.Host;
    // Order of checks: any address, loopback, literal IP, then any other host name. A host name is
    // not resolved and falls back to all interfaces. Only host and port are used, and no TLS is
    // set up on this listener.
    if (realtimeHost is "0.0.0.0" or "[::]")
        kestrel.ListenAnyIP(realtimeUri.Port);
    else if (realtimeUri.IsLoopback)
        kestrel.ListenLocalhost(realtimeUri.Port);
    else if (System.Net.IPAddress.TryParse(realtimeUri.Host, out var realtimeAddress))
        kestrel.Listen(realtimeAddress, realtimeUri.Port);
    else
        kestrel.ListenAnyIP(realtimeUri.Port);

    // HTTPS on all interfaces at the configured port, with the certificate taken from CertHolder
    // for each handshake.
    kestrel.ListenAnyIP(tlsOpts.HttpsPort, listen => listen.UseLanCertHttps(lanHolder));
    // The guest and remote-access listeners are set up by their own helpers, which read
    // configuration themselves.
    GuestMenuHosting.ConfigureGuestListener(kestrel, builder.Configuration);
    RemoteAccessSetup.ConfigureListener(kestrel, builder.Configuration);
});

// Last: wraps the hosted services registered above in the migration gate.
builder.Services.AddMigrationMaintenanceGuards();

var app = builder.Build();

// A pending restore is applied before the schema is brought up.
await app.ApplyPendingRestoreAsync();
// Runs after the restore, so the restored database is the one that gets migrated; the outcome is
// recorded in MigrationStartupState.
await app.RunMigrationsIfEnabledAsync();
// Seeding runs last of the three startup steps and is skipped when the migration failed.
await SeedFirstRunAsync(app);

// The gates below run before Swagger, the static web app, routing and authentication, so they can
// end a request before any endpoint runs. This gate receives the stopping token so it can react
// once shutdown begins.
app.UseShutdownGate(app.Lifetime.ApplicationStopping);
app.UseRemoteChannelAddress();
app.UseRemoteChannelGate();
app.UseGuestMenuGate();
app.UseMiddleware<MigrationMaintenanceMiddleware>();
// Falls back to default options when the section is missing.
app.UseGarsonWeb(app.Configuration.GetSection(GarsonWebOptions.SectionName).Get<GarsonWebOptions>() ?? new(), app.Logger);
app.UseSwagger();
app.UseSwaggerUI();

// Creates a backup, then streams the file at the returned path under its own file name; a failed
// result becomes a problem response. Access uses the admin policy defined with the restore
// endpoints.
app.MapPost("/api/v1/admin/backup", async (DatabaseBackupService svc, CancellationToken ct) =>
{
    var r = await svc.CreateAsync(ct);
    return r.IsSuccess
        ? Results.File(r.Value, "application/octet-stream", Path.GetFileName(r.Value))
        : ResultProblemMapper.ToProblem(r.Error);
}).RequireAuthorization(RestoreEndpoints.AdminPolicy);
// No authorization is attached to this route. The version comes from the assembly and is 0.0 when
// the assembly has none.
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
    // All counters are totals across tenants.
    var outboxBacklog = 0;
    var printCounts = new Dictionary<string, int>(StringComparer.Ordinal);
    var alertCounts = new Dictionary<string, int>(StringComparer.Ordinal);
    // Sync health is collected, and the Sync block emitted, only when this setting is true.
    var syncEnabled = app.Configuration.GetValue<bool>("Sync:AllowUnsafeMultiBranch");
    var syncHealth = new List<Pellenex.Application.Abstractions.Sync.SyncHealthSnapshot>();
    try
    {
        // Each tenant gets its own background tenant scope and DI scope, so tenant-bound services
        // resolved inside see that tenant.
        foreach (var tenant in registry.All)
        {
            using (backgroundTenant.Begin(tenant.Code))
            {
                await using var scope = scopes.CreateAsyncScope();
                var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
                // The reads share a read-committed transaction, which the finally block rolls back
                // because nothing is written.
                await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct);
                try
                {
                    // Counts this tenant's outbox rows that have not yet been dispatched in
                    // realtime.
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
                    // Adds to the running totals; a status missing for one tenant adds nothing.
                    foreach (var row in printRows)
                        printCounts[row.Status] = printCounts.GetValueOrDefault(row.Status) + row.Count;
                    // The response takes Queued and Sending from the query above, and Uncertain,
                    // Failed and NoPrinter from these alert counts, which are reported alongside
                    // AlertWindowHours.
                    var alerts = await scope.ServiceProvider.GetRequiredService<IPrintJobRepository>()
                        .CountAlertsAsync(null, System.DateTime.UtcNow, ct);
                    foreach (var status in Pellenex.Domain.Printing.PrintJobAlerts.Statuses)
                        alertCounts[status] = alertCounts.GetValueOrDefault(status) + alerts.GetValueOrDefault(status);
                }
                finally
                {
                    // CancellationToken.None ensures that a cancelled request still ends the
                    // transaction.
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
        // A failure at any tenant marks the database as error, and counts added for earlier
        // tenants stay in the totals.
        database = "error";
        app.Logger.LogWarning(ex, "Health veritabanı kontrolü başarısız.");
    }

    // The status code depends only on the migration. A database error gives 200 with Ok false,
    // while a failed migration gives 503.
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
// Authentication runs before rate limiting, so the per-user partitions (step-up, kiosk, own PIN)
// can read the signed-in user's claims.
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.UseRateLimiter();
// Cihaz tokenları yalnız /api/v1/devices/me ucunda kullanılabilir.
app.Use(async (context, next) =>
{
    // Device tokens are recognised by a token_use claim equal to device, compared ordinally. This
    // check runs after authorization and rate limiting, so it only sees requests that passed both.
    // Such a caller gets 403 on every path outside /api/v1/devices/me and its subpaths.
    if (string.Equals(context.User.FindFirst("token_use")?.Value, "device", StringComparison.Ordinal)
        && !context.Request.Path.StartsWithSegments("/api/v1/devices/me"))
    {
        await Results.Problem("Cihaz tokenı bu uçta kullanılamaz.",
            statusCode: StatusCodes.Status403Forbidden, title: "Forbidden").ExecuteAsync(context);
        return;
    }
    await next(context);
});

// Mapping order does not change where endpoints run: like the backup and health routes above, they
// execute after the whole middleware pipeline.
app.MapPellenexApiEndpoints();
app.MapPellenexSignalRHubs();
await app.RunAsync();

// The first-run rows (FirstRunSeed) for each tenant at start. With a tenant-control database the registry is
// loaded here first: TenantRegistryReloadService loads it only once the host runs.
static async Task SeedFirstRunAsync(WebApplication app)
{
    // Nothing is seeded when the migration failed.
    if (app.Services.GetRequiredService<MigrationStartupState>().Failed) return;
    // GetService returns null when the database-backed registry is not registered; the registry is
    // then used as it is.
    if (app.Services.GetService<Pellenex.Persistence.Tenancy.DbTenantRegistry>() is { } control)
        await control.InitializeAsync();
    // Tenants are seeded one at a time. An exception from one tenant stops the loop and propagates
    // out of startup.
    foreach (var tenant in app.Services.GetRequiredService<Pellenex.Application.Abstractions.Tenancy.ITenantRegistry>().All)
        await FirstRunSeed.SeedAsync(app.Services, tenant);
}

// When the connection has no remote address, every such request shares this one fallback key and
// therefore one bucket.
static string ClientIp(HttpContext context) =>
    context.Connection.RemoteIpAddress?.ToString() ?? "bilinmeyen-ip";

public partial class Program
{
}
