/*
 * Guards the HTTP API at two levels: per-endpoint filters, and a maintenance mode driven by the
 * outcome of startup database migrations. The endpoint filters refuse writes to HQ-owned tables
 * when the node's sync role is locked, and refuse calls without a valid license or a required
 * module. MigrationStartupState holds the migration outcome, which settles once. Gated hosted
 * services wait on it, while the middleware, the hub filter and the broadcaster decorator read its
 * Failed flag to refuse HTTP, SignalR and broadcast work. AddMigrationMaintenanceGuards rewrites
 * service registrations to put Pellenex hosted services and the last broadcaster behind these
 * barriers. DbUpStartupMigrator runs the migrations and records the running version after success,
 * and MigrationErrorSummary turns a failure into a short, masked message.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Sync;
using Pellenex.Persistence.Migrations;
using Pellenex.Realtime.Contracts;
using Pellenex.Realtime.Options;
using Pellenex.Shared.Errors;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Bootstrap;

/// <summary>Endpoint metadata: bu action'ın dokunduğu HQ-sahipli tablolar. Var ⇔ HQ-owned write.</summary>
public sealed record HqOwnedWriteMetadata(IReadOnlyList<string> AggregateTypes);

/// <summary>
/// The three public builders differ only in the optional predicate and the error they pass; all of
/// them funnel into LockedOnBranchCore, so validation, metadata and the runtime filter are
/// identical.
/// </summary>
public static class HqOwnedWriteFilter
{
    /// <summary>
    /// Endpoint HQ-sahipli bir tabloya yazıyorsa bunu bildirir: metadata sync validator'ın,
    /// filter ise kilitli şubede nedenli hata dönen runtime korumasıdır.
    /// </summary>
    /// <exception cref="ArgumentException">Belirtilen aggregate HQ-sahipli değilse (startup'ta, action çalışmadan).</exception>
    public static TBuilder LockedOnBranch<TBuilder>(this TBuilder builder, params string[] aggregateTypes)
        where TBuilder : IEndpointConventionBuilder =>
        builder.LockedOnBranchCore(when: null, HqOwnedWritePolicy.Error, aggregateTypes);

    /// <summary>
    /// <see cref="LockedOnBranch{TBuilder}"/> ile aynı; hatayı verilen mesajla döner.
    /// </summary>
    public static TBuilder LockedOnBranchWithMessage<TBuilder>(this TBuilder builder, string message, params string[] aggregateTypes)
        where TBuilder : IEndpointConventionBuilder =>
        builder.LockedOnBranchCore(when: null, HqOwnedWritePolicy.ErrorWith(message), aggregateTypes);

    /// <summary>
    /// <see cref="LockedOnBranch{TBuilder}"/> ile aynı; nedenli yanıtı yalnızca <paramref name="when"/> doğru döndüğünde verir.
    /// </summary>
    public static TBuilder LockedOnBranchWhen<TBuilder>(
        this TBuilder builder,
        Func<EndpointFilterInvocationContext, bool> when,
        params string[] aggregateTypes)
        where TBuilder : IEndpointConventionBuilder =>
        builder.LockedOnBranchCore(when, HqOwnedWritePolicy.Error, aggregateTypes);

    /// <summary>
    /// Validates at registration time, then attaches the metadata and the filter; the filter closes
    /// over the same aggregateTypes array and error, so both are fixed per endpoint when the app is
    /// built.
    /// </summary>
    private static TBuilder LockedOnBranchCore<TBuilder>(
        this TBuilder builder,
        Func<EndpointFilterInvocationContext, bool>? when,
        Error error,
        string[] aggregateTypes)
        where TBuilder : IEndpointConventionBuilder
    {
        // The empty check runs before EnsureHqOwned, so a call with no tables fails at startup
        // with this message.
        if (aggregateTypes.Length == 0)
        {
            throw new ArgumentException("En az bir tablo belirtilmeli.", nameof(aggregateTypes));
        }

        // HQ-sahipli olmayan bir tabloda action çalışmadan, startup anında patlat.
        HqOwnedWritePolicy.EnsureHqOwned(aggregateTypes);

        // Metadata is attached even when a when predicate is given, so anything reading endpoint
        // metadata sees the endpoint as an HQ-owned write even for requests the filter lets
        // through.
        builder.WithMetadata(new HqOwnedWriteMetadata(aggregateTypes));
        builder.AddEndpointFilter(async (ctx, next) =>
        {
            // The role is resolved from request services on every call, so the lock decision
            // follows what ISyncNodeInfo reports at request time rather than at startup.
            SyncNodeRole role = ctx.HttpContext.RequestServices.GetRequiredService<ISyncNodeInfo>().Role;
            // The predicate runs only when the role is locked for these tables; for example, a
            // locked role with when returning false lets the request reach the handler.
            if (HqOwnedWritePolicy.IsLocked(role, aggregateTypes) && (when is null || when(ctx)))
            {
                // Short-circuits: the handler and later filters never run, and the client gets the
                // problem mapped from the error captured at registration.
                return ResultProblemMapper.ToProblem(error);
            }

            return await next(ctx).ConfigureAwait(false);
        });

        return builder;
    }

    /// <summary>Endpoint argümanları arasından istenen tipteki ilk argümanı, yoksa null döner.</summary>
    public static T? Arg<T>(this EndpointFilterInvocationContext ctx) where T : class =>
        ctx.Arguments.OfType<T>().FirstOrDefault();
}

/// <summary>
/// Each filter resolves ILicenseService per request and checks validity first, then modules; every
/// refusal is a 403 problem, and its type ("license_invalid" or "license_module") tells the two
/// cases apart.
/// </summary>
public static class LicenseEndpointFilter
{
    public static TBuilder RequireModule<TBuilder>(this TBuilder builder, LicenseModule module)
        where TBuilder : IEndpointConventionBuilder
        => builder.AddEndpointFilter((ctx, next) => EnforceAsync(ctx, next, module));

    /// <summary>
    /// Passes when the license holds at least one of the listed modules; with no modules, only
    /// validity is checked.
    /// </summary>
    public static TBuilder RequireAnyModule<TBuilder>(this TBuilder builder, params LicenseModule[] modules)
        where TBuilder : IEndpointConventionBuilder
        => builder.AddEndpointFilter((ctx, next) => CheckAnyAsync(ctx, next, modules));

    /// <summary>
    /// Example: modules [A, B] and a valid license holding only B passes to next; a valid license
    /// holding neither gets the 403 that lists "A, B".
    /// </summary>
    public static async ValueTask<object?> CheckAnyAsync(
        EndpointFilterInvocationContext ctx,
        EndpointFilterDelegate next,
        IReadOnlyList<LicenseModule> modules)
    {
        var license = ctx.HttpContext.RequestServices.GetRequiredService<ILicenseService>();
        if (!license.IsValid)
        {
            return InvalidLicenseProblem(license);
        }

        // The Count guard matters because Any over an empty list is false, which would otherwise
        // reject every call to an endpoint registered with no modules.
        if (modules.Count > 0 && !modules.Any(license.HasModule))
        {
            return Results.Problem(
                $"Bu işlem şu modüllerden birini gerektirir: {string.Join(", ", modules)}; " +
                "mevcut lisans hiçbirini içermiyor.",
                statusCode: StatusCodes.Status403Forbidden,
                title: "Modül lisanslı değil",
                type: "license_module");
        }

        return await next(ctx);
    }

    /// <summary>
    /// Geçerli bir lisans kuruluysa pipeline'ı çalıştırır, değilse 403 problem döner.
    /// </summary>
    public static TBuilder RequireValidLicense<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder
        => builder.AddEndpointFilter((ctx, next) => EnforceAsync(ctx, next, module: null));

    /// <summary>
    /// <paramref name="module"/> verilmemişse yalnızca lisans geçerliliğine bakılır;
    /// verilmişse endpoint'e özel modül şartı da uygulanır.
    /// </summary>
    public static ValueTask<object?> EnforceAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next, LicenseModule? module)
        => CheckAsync(ctx, next, module);

    /// <summary>
    /// EnforceAsync forwards here; a null module reduces the check to license validity.
    /// </summary>
    public static async ValueTask<object?> CheckAsync(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next, LicenseModule? module)
    {
        var license = ctx.HttpContext.RequestServices.GetRequiredService<ILicenseService>();
        if (!license.IsValid)
        {
            return InvalidLicenseProblem(license);
        }

        // The property pattern unwraps the nullable module, so the module test is skipped entirely
        // when none was given.
        if (module is { } required && !license.HasModule(required))
        {
            return Results.Problem(
                $"Bu işlem '{required}' modülünü gerektirir; mevcut lisans bu modülü içermiyor.",
                statusCode: StatusCodes.Status403Forbidden,
                title: "Modül lisanslı değil",
                type: "license_module");
        }

        return await next(ctx);
    }

    /// <summary>
    /// Uses the service's own reason when it supplies one, otherwise a generic message, so the
    /// client sees why the license was refused.
    /// </summary>
    private static IResult InvalidLicenseProblem(ILicenseService license) =>
        Results.Problem(
            license.InvalidReason ?? "Geçerli bir lisans bulunamadı.",
            statusCode: StatusCodes.Status403Forbidden,
            title: "Lisans geçersiz",
            type: "license_invalid");
}

/// <summary>
/// Inner hosted servisi startup migration sonucunu bekledikten sonra başlatan sarmalayıcı.
/// Migration başarısızsa inner servis hiç başlatılmaz.
/// </summary>
public sealed class MigrationGatedHostedService : IHostedService, IDisposable
{
    private readonly IHostedService _inner;
    private readonly MigrationStartupState _state;
    private readonly ILogger _logger;
    /// <summary>
    /// Written by the background gate task and read by StopAsync and InnerStarted on other threads,
    /// hence volatile.
    /// </summary>
    private volatile bool _innerStarted;
    /// <summary>
    /// An int flag so Dispose can claim it atomically with Interlocked.Exchange; StopAsync reads it
    /// to avoid touching the disposed token source.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Owned by this wrapper: StopAsync cancels it to end the wait for migrations, and Dispose
    /// releases it.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Starts completed, so StopAsync without a prior StartAsync has nothing to wait for.
    /// </summary>
    private Task _gate = Task.CompletedTask;

    public MigrationGatedHostedService(IHostedService inner, MigrationStartupState state, ILogger<MigrationGatedHostedService> logger)
    {
        _inner = inner;
        _state = state;
        _logger = logger;
    }

    public IHostedService Inner => _inner;
    public bool InnerStarted => _innerStarted;

    /// <summary>
    /// Returns at once and leaves the gate running in the background, so host startup does not
    /// block on migrations; the host's token is not used, only _stopping.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _gate = RunGateAsync(_stopping.Token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Waits for the migration outcome, then starts the inner service only on success and only if
    /// stop was not requested meanwhile.
    /// </summary>
    private async Task RunGateAsync(CancellationToken ct)
    {
        bool ready;
        try
        {
            ready = await _state.WaitForOutcomeAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return; // host durdu, migration hiç tamamlanmadı
        }

        var name = _inner.GetType().Name;
        if (!ready)
        {
            // On failure the inner service is never started, so _innerStarted stays false and
            // StopAsync skips stopping it.
            _logger.LogWarning("Veritabanı güncellemesi başarısız; " + "{Service} başlatılmadı, bakım modunda boşta bekliyor (veritabanına dokunulmaz).", name);

            return;
        }

        // Covers a stop request that arrives after the outcome settled but before the inner start.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        try
        {
            await _inner.StartAsync(ct).ConfigureAwait(false);
            // Set only after the inner start completes; if it throws, the flag stays false and
            // StopAsync does not call the inner StopAsync.
            _innerStarted = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Başlatma sırasında durdurma istendi.
        }
        catch (Exception ex)
        {
            // Start failures are logged and swallowed, so the gate task never faults and
            // StopAsync's await of _gate does not rethrow them.
            _logger.LogError(ex, "{Service} başlatılamadı.", name);
        }
    }

    /// <summary>
    /// Order: cancel the gate, wait for it within the host's shutdown token, then stop the inner
    /// service if it had started.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // After Dispose, _stopping is disposed and cannot be cancelled, so stopping becomes a
        // no-op.
        if (Volatile.Read(in _disposed) != 0)
        {
            return; // zaten dispose edildi: _stopping kullanılamaz
        }

        try
        {
            await _stopping.CancelAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            return; // Dispose ile yarıştı: temizlenecek bir şey kalmadı
        }

        try
        {
            // Bounds the wait by the host's token rather than waiting indefinitely for an inner
            // StartAsync still in progress.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Host durdurma süresi aşıldı; inner servis başlatıldıysa yine de durdurulur.
        }

        if (_innerStarted)
        {
            await _inner.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Interlocked.Exchange lets only the first caller proceed, even with concurrent calls. The
    /// inner instance is created with ActivatorUtilities, which the container does not track for
    /// disposal, so the wrapper disposes it.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return; // zaten dispose edildi
        }

        _stopping.Dispose();
        (_inner as IDisposable)?.Dispose();
    }
}

/// <summary>
/// Migration başarısızsa (bakım modu) yayını atlayan dekoratör.
/// </summary>
public sealed class MaintenanceAwareRealtimeBroadcaster : IRealtimeBroadcaster
{
    private IRealtimeBroadcaster _inner;
    private MigrationStartupState _state;

    public MaintenanceAwareRealtimeBroadcaster(IRealtimeBroadcaster inner, MigrationStartupState state)
    {
        _inner = inner;
        _state = state;
    }

    /// <summary>
    /// Failed is read on every call and stays false until MarkFailed, so broadcasts pass through
    /// while migrations are still running.
    /// </summary>
    public Task PublishAsync(IReadOnlyList<RealtimeEnvelope> envelopes, CancellationToken ct = default)
        => _state.Failed ? Task.CompletedTask : _inner.PublishAsync(envelopes, ct);
}

/// <summary>
/// Migration başarısızsa (bakım modu) hub bağlantılarını ve metod çağrılarını reddeder.
/// </summary>
public sealed class MaintenanceHubFilter : IHubFilter
{
    private MigrationStartupState _state;
    public MaintenanceHubFilter(MigrationStartupState state) => _state = state;

    /// <summary>
    /// A HubException message is sent to the calling client, so the client sees the same
    /// maintenance text the HTTP middleware returns.
    /// </summary>
    public ValueTask<object?> InvokeMethodAsync(HubInvocationContext invocationContext, Func<HubInvocationContext, ValueTask<object?>> next)
    {
        if (_state.Failed)
        {
            throw new HubException(MigrationMaintenanceMiddleware.Detail);
        }

        return next(invocationContext);
    }

    /// <summary>
    /// Throwing here refuses the connection before the hub's own connection logic runs.
    /// </summary>
    public Task OnConnectedAsync(HubLifetimeContext context, Func<HubLifetimeContext, Task> next)
    {
        if (_state.Failed)
        {
            throw new HubException(MigrationMaintenanceMiddleware.Detail);
        }

        return next(context);
    }
}

/// <summary>
/// Rewrites the service collection in place, so it has to be called after the hosted services and
/// the broadcaster are registered.
/// </summary>
public static class MigrationMaintenanceGuardExtensions
{
    /// <summary>
    /// Pellenex implementasyonlarını (hosted servisleri + IRealtimeBroadcaster)
    /// bakım modu bariyerlerinin arkasına alır.
    /// </summary>
    public static IServiceCollection AddMigrationMaintenanceGuards(this IServiceCollection services)
    {
        // Pellenex hosted servisleri migration sonucunu bekleyen sarmalayıcıyla değiştirilir.
        for (var i = 0; i < services.Count; i++)
        {
            var d = services[i];
            // Only non-keyed IHostedService descriptors are considered.
            if (d.ServiceType != typeof(Microsoft.Extensions.Hosting.IHostedService) || d.IsKeyedService) continue;
            if (d.ImplementationType is not { } type || !IsPellenexType(type)) continue;
            // Replaced at the same index so registration order, and with it start order, is kept.
            // Only type-based registrations are wrapped; factory or instance registrations and
            // non-Pellenex hosted services stay unwrapped.
            services[i] = ServiceDescriptor.Singleton<Microsoft.Extensions.Hosting.IHostedService>(sp =>
                new MigrationGatedHostedService(
                    (Microsoft.Extensions.Hosting.IHostedService)ActivatorUtilities.CreateInstance(sp, type),
                    sp.GetRequiredService<MigrationStartupState>(),
                    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<MigrationGatedHostedService>>()));
        }

        // Only the last non-keyed registration is decorated, because that is the one a
        // single-service resolution returns; earlier registrations remain undecorated.
        var broadcaster = services.LastOrDefault(d => d.ServiceType == typeof(IRealtimeBroadcaster) && !d.IsKeyedService);
        if (broadcaster is not null)
        {
            // Son yayıncı kaydı aynı ömürle dekoratörün arkasına alınır.
            services.Remove(broadcaster);
            // Re-added at the end with the original lifetime, so it stays the last registration
            // and scoped or transient semantics are kept; the factory rebuilds the original
            // service through its own descriptor.
            services.Add(ServiceDescriptor.Describe(typeof(IRealtimeBroadcaster), sp =>
                new MaintenanceAwareRealtimeBroadcaster(
                    CreateFromDescriptor<IRealtimeBroadcaster>(sp, broadcaster),
                    sp.GetRequiredService<MigrationStartupState>()),
                broadcaster.Lifetime));
        }

        return services;
    }

    /// <summary>
    /// Matches only assemblies whose name starts with "Pellenex." and is case-sensitive; framework
    /// hosted services are never gated.
    /// </summary>
    private static bool IsPellenexType(Type type) =>
        type.Assembly.GetName().Name?.StartsWith("Pellenex.", StringComparison.Ordinal) == true;

    /// <summary>
    /// Tries the descriptor's instance first, then its factory, then its implementation type,
    /// covering the three ways a descriptor can supply a service.
    /// </summary>
    private static T CreateFromDescriptor<T>(IServiceProvider sp, ServiceDescriptor d) where T : class =>
        d.ImplementationInstance as T
        ?? (d.ImplementationFactory is not null
            ? (T)d.ImplementationFactory(sp)
            : (T)ActivatorUtilities.CreateInstance(sp, d.ImplementationType!));
}

/// <summary>
/// API host'unun startup migration'larının sonucu.
/// Sağlık uçları ve bakım modu bariyerleri okur; hosted servisler sonucu bekler.
/// </summary>
public sealed class MigrationStartupState
{
    // Sonuç bir kez belirlenir; bekleyenlerin devamları asenkron çalışır.
    private readonly TaskCompletionSource<bool> _outcome =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Both fields are volatile because MarkFailed may run on a different thread from the readers
    /// in the middleware, hub filter and broadcaster.
    /// </summary>
    private volatile string? _error;
    private volatile bool _failed;

    public bool Failed => _failed;
    /// <summary>
    /// True after MarkReady or MarkFailed; unlike Failed, it distinguishes "not finished yet" from
    /// "succeeded".
    /// </summary>
    public bool IsSettled => _outcome.Task.IsCompleted;

    /// <summary>Failure summary, set by MarkFailed.</summary>
    public string? Error => _error;

    /// <summary>
    /// Only the first MarkReady or MarkFailed settles the task; TrySetResult makes later calls
    /// return without throwing.
    /// </summary>
    public void MarkReady() => _outcome.TrySetResult(true);

    /// <summary>
    /// The error and flag are set before the task settles, so a waiter woken with false already
    /// sees Failed and Error.
    /// </summary>
    public void MarkFailed(string summary)
    {
        _error = summary;
        _failed = true;
        _outcome.TrySetResult(false);
    }

    /// <summary>
    /// true, migration'lar uygulanmış (veya zaten uygulanmış) anlamına gelir; false, migration başarısızlığı anlamına gelir.
    /// </summary>
    public Task<bool> WaitForOutcomeAsync(CancellationToken ct) => _outcome.Task.WaitAsync(ct);
}

/// <summary>
/// Runs MigrationRunner from the given scoped provider and, only on success, writes the running
/// version to install_info.
/// </summary>
internal sealed class DbUpStartupMigrator : IStartupMigrator
{
    private readonly ILogger<DbUpStartupMigrator> _logger;

    public DbUpStartupMigrator(ILogger<DbUpStartupMigrator> logger) => _logger = logger;

    public async Task<MigrationRunResult> MigrateAsync(IServiceProvider scopedServices, CancellationToken ct)
    {
        var runner = scopedServices.GetRequiredService<MigrationRunner>();
        // Run is synchronous and does not receive ct; only the install_info write can be
        // cancelled.
        var result = runner.Run();
        if (!result.Success)
        {
            // Başarısız migration'da install_info sürümü güncellenmez.
            return result;
        }

        _logger.LogInformation("Veritabanı migration'ları uygulandı.");

        var installInfo = scopedServices.GetRequiredService<Pellenex.Persistence.Installation.InstallInfoWriter>();
        var running = typeof(DbUpStartupMigrator).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        await installInfo.WriteAsync(running, ct).ConfigureAwait(false);

        _logger.LogInformation("install_info güncellendi: v{Version}", running);

        return result;
    }
}

/// <summary>
/// Migration hata metnini bağlantı dizesi gibi gizli bilgileri maskeleyerek temizler ve uzunluğunu sınırlar.
/// </summary>
public static partial class MigrationErrorSummary
{
    /// <summary>
    /// The final length limit, ellipsis included.
    /// </summary>
    public const int MaxLength = 300;

    public static string From(MigrationRunResult result)
    {
        var script = result.FailedScript;
        // A missing error text falls back to a generic message, which is still sanitized and
        // truncated like any other.
        var detail = Sanitize(result.Error ?? "Bilinmeyen migration hatası.");
        // Example: "Pellenex.Persistence.Migrations.V003_AddIndex.sql" is shortened to
        // "V003_AddIndex.sql" and placed before the detail.
        return Truncate(script is null ? detail : ShortScriptName(script) + ": " + detail);
    }

    /// <summary>
    /// Prefixes the exception type name, e.g. "TimeoutException: " followed by the masked message.
    /// </summary>
    public static string From(Exception ex) =>
        Truncate(ex.GetType().Name + ": " + Sanitize(ex.Message));

    /// <summary>
    /// Whitespace is collapsed first so the summary is a single line. Example:
    /// "Host=db;\nPassword=secret" becomes "Host=db; Password=secret", then "Host=***;
    /// Password=***". The key is kept in its original casing.
    /// </summary>
    public static string Sanitize(string text)
    {
        var collapsed = WhitespaceRegex().Replace(text, " ").Trim();
        return SecretKeyValueRegex().Replace(collapsed, m => m.Groups["key"].Value + "=***");
    }

    /// <summary>
    /// Cuts at the last ".V"; a name without ".V" is returned unchanged.
    /// </summary>
    private static string ShortScriptName(string resourceName)
    {
        var i = resourceName.LastIndexOf(".V", StringComparison.Ordinal);
        return i < 0 ? resourceName : resourceName[(i + 1)..];
    }

    /// <summary>
    /// Keeps 299 characters and adds "…", so a 450-character text comes out at exactly 300.
    /// </summary>
    private static string Truncate(string text) =>
        text.Length <= MaxLength ? text : text[..(MaxLength - 1)] + "…";

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    /// <summary>
    /// The value is either a quoted string, so spaces inside quotes are masked too, or a run of
    /// characters up to the next semicolon or whitespace.
    /// </summary>
    [GeneratedRegex(
        @"(?<key>password|pwd|user id|userid|username|user|uid|host|server|data source|database|port)\s*=\s*(?<value>'[^']*'|""[^""]*""|[^;\s]*)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SecretKeyValueRegex();
}

/// <summary>
/// Returns 503 for blocked requests once Failed is set; before migrations settle, and after
/// success, every request passes through.
/// </summary>
public sealed class MigrationMaintenanceMiddleware
{
    private RequestDelegate _next;
    private MigrationStartupState _state;
    /// <summary>
    /// Shared with MaintenanceHubFilter so HTTP and hub clients see the same text.
    /// </summary>
    public const string Detail = "Veritabanı güncellemesi başarısız; servis bakım modunda.";

    public MigrationMaintenanceMiddleware(RequestDelegate next, MigrationStartupState state, IOptions<RealtimeServerOptions> realtime)
    {
        _next = next;
        _state = state;
        // A blank HubPath leaves _hubPath empty, so IsBlocked skips the hub check.
        _hubPath = string.IsNullOrWhiteSpace(realtime.Value.HubPath)
            ? PathString.Empty
            : new PathString(realtime.Value.HubPath);
    }

    private readonly PathString _hubPath;

    public async Task InvokeAsync(HttpContext context)
    {
        if (_state.Failed && IsBlocked(context.Request))
        {
            // The problem is written directly to the response, and _next is not called.
            await Results.Problem(
                    Detail,
                    statusCode: StatusCodes.Status503ServiceUnavailable,
                    title: "Service Unavailable",
                    type: "maintenance")
                .ExecuteAsync(context).ConfigureAwait(false);
            return;
        }

        await _next(context).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks the hub path and everything under /api except three GET endpoints; paths outside /api
    /// always pass. Example: POST /api/v1/license is blocked, because only GET is exempt.
    /// </summary>
    private bool IsBlocked(HttpRequest request)
    {
        // The SignalR hub is blocked as a whole in maintenance mode.
        if (_hubPath.HasValue && request.Path.StartsWithSegments(_hubPath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // StartsWithSegments matches "/api" and "/api/…" but not "/apix".
        if (!request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // operatör failed migration metnini bu uçtan okur.
        if (HttpMethods.IsGet(request.Method) &&
            request.Path.Equals("/api/v1/license", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Uyumluluk kontrolü bakım modunda da yanıt verir.
        if (HttpMethods.IsGet(request.Method) &&
            request.Path.Equals("/api/v1/system/compat", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Restore durumu bakım modunda da sorgulanabilir kalır.
        if (HttpMethods.IsGet(request.Method) &&
            request.Path.Equals("/api/v1/admin/restore/status", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }
}
