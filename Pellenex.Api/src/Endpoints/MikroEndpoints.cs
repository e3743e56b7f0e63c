/*
 * Registers the HTTP endpoints of the Mikro ERP integration on two route groups that share one
 * base path. One group requires the Management policy and the other only an authenticated user,
 * and both require the Mikro license module. Most handlers pass the call to an injected service
 * and turn its result into a response with Match. Read-only handlers open a ReadCommitted unit of
 * work, read through MikroStore and roll back in finally, since they write nothing. The two pull
 * handlers refuse to start while a recent run of their kind is still running; otherwise they start
 * the work on a background task under the caller's tenant and answer 202.
 */
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Integrations.Mikro;
using Pellenex.Integrations.Mikro.Customers;
using Pellenex.Integrations.Mikro.EBelge;
using Pellenex.Integrations.Mikro.Persistence;
using Pellenex.Integrations.Mikro.Sales;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Mikro.Stock;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Mikro Business (ERP) entegrasyonu uçları — ayar + bağlantı testi,
/// stok çekme, satış gönderimi, cari çekme, e-Belge.
/// Yönetim rolü (Modul=Mikro gerekiyor); satış ve cari uçları
/// satış akışı için oturum açmış her kullanıcıya açık → ayrı grup.
/// </summary>
public static class MikroEndpoints
{
    /// <summary>
    /// Extension method that adds every route below and returns the same builder so startup code
    /// can keep chaining.
    /// </summary>
    public static IEndpointRouteBuilder MapMikroEndpoints(this IEndpointRouteBuilder app)
    {
        // Each route mapped on this group inherits both the Management policy and the Mikro module
        // requirement.
        var management = app.MapGroup("/api/v1/integrations/mikro")
            .RequireAuthorization("Management")
            .RequireModule(LicenseModule.Mikro);

        management.MapGet("/settings", async (MikroSettingsService svc, CancellationToken ct) =>
        {
            var r = await svc.GetAsync(ct);
            // Match turns a successful result into 200 with the settings; failures are mapped by
            // Match, not by this handler.
            return r.Match(d => Results.Ok(d));
        });

        management.MapPut("/settings", async (MikroSettingsDto req, MikroSettingsService svc, CancellationToken ct) =>
        {
            var r = await svc.SaveAsync(req, ct);
            return r.Match(d => Results.Ok(d));
        });

        management.MapPost("/test", async (MikroConnectionTester tester, CancellationToken ct) =>
        {
            var r = await tester.TestAsync(ct);
            return r.Match(res => Results.Ok(res));
        });

        // tam senkron → arka plan; 202 + geçmiş/runs ile takip.
        management.MapPost("/pull", async (
            IPosSession session,
            Pellenex.Application.Abstractions.ITenantContext tenant,
            Pellenex.Application.Abstractions.Tenancy.ITenantRegistry registry,
            IServiceScopeFactory scopes,
            Pellenex.Application.Abstractions.Tenancy.IBackgroundTenantScope backgroundTenant,
            IUnitOfWork uow,
            MikroStore store,
            Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime,
            ILoggerFactory logs) =>
        {
            // Branch id and tenant code are copied into plain locals so the background task below
            // uses values, not the request's session or tenant context.
            var branchId = session.BranchId;
            var code = registry.Resolve(tenant.TenantId)?.Code;
            // If the registry cannot resolve the tenant, the request fails with an Unexpected
            // problem and no background work starts.
            if (code is null)
                return ResultProblemMapper.ToProblem(Pellenex.Shared.Errors.Error.Unexpected("Tenant çözülemedi."));

            // Son 2 saatte aktif bir çekme varsa yeniden tetikleme.
            await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted);
            // The finally always rolls the read transaction back, including on the early Conflict
            // return, because this block only reads.
            try
            {
                // Asks for one run of kind stok_cek and treats it as the latest one.
                var runs = await store.ListRunsAsync(branchId, 1, kind: "stok_cek");
                var last = runs.FirstOrDefault();
                // A running run started 90 minutes ago blocks with 409 Conflict. One started 3
                // hours ago and still marked running is treated as stale, so a new pull is
                // allowed.
                if (last is not null && last.Status == "running"
                    && DateTime.UtcNow - last.StartedAtUtc < TimeSpan.FromHours(2))
                    return ResultProblemMapper.ToProblem(
                        Pellenex.Shared.Errors.Error.Conflict("Bir Mikro stok çekme işlemi zaten sürüyor."));
            }
            finally { await uow.RollbackAsync(); }

            var log = logs.CreateLogger("MikroPull");
            // Fire-and-forget: the task is discarded and the handler returns at once. Exceptions
            // are caught inside, and the work is cancelled by ApplicationStopping rather than by a
            // request token, because the request has already ended.
            _ = Task.Run(async () =>
            {
                // Re-establishes the tenant from its code for the background work; the scope is
                // disposed when the lambda finishes.
                using var _ = backgroundTenant.Begin(code);
                try
                {
                    // A fresh DI scope is created because the request's scope may already be
                    // disposed while this task runs.
                    await using var scope = scopes.CreateAsyncScope();
                    var pull = scope.ServiceProvider.GetRequiredService<MikroStockPullService>();
                    var r = await pull.RunAsync(branchId, "manual", lifetime.ApplicationStopping);
                    // A failure result is logged as a warning; thrown exceptions are logged as
                    // errors in the catch below.
                    if (r.IsFailure) log.LogWarning("Mikro elle stok çekme: {Error}", r.Error.Message);
                }
                catch (Exception ex) { log.LogError(ex, "Mikro elle stok çekme başarısız"); }
            });

            // 202 points the caller to the run history, where progress and counts of the pull can
            // be followed.
            return Results.Accepted("/api/v1/integrations/mikro/runs");
        });

        // geçmiş listesi
        management.MapGet("/runs", async (IUnitOfWork uow, MikroStore store, IPosSession session, int? limit, CancellationToken ct) =>
        {
            await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            try
            {
                // The limit defaults to 20 and is clamped to 1..100, so 0 becomes 1 and 500
                // becomes 100.
                var runs = await store.ListRunsAsync(session.BranchId, Math.Clamp(limit ?? 20, 1, 100), ct);
                // ErrorsJson is parsed into a JsonElement so the errors are serialized as nested
                // JSON instead of an escaped string.
                return Results.Ok(runs.Select(r => new
                {
                    r.Id,
                    r.Kind,
                    r.TriggerKind,
                    r.Status,
                    r.StartedAtUtc,
                    r.FinishedAtUtc,
                    r.AddedCount,
                    r.UpdatedCount,
                    r.SkippedCount,
                    r.ErrorCount,
                    Errors = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(r.ErrorsJson),
                }));
            }
            finally { await uow.RollbackAsync(); }
        });

        // satış senkron kuyruğu — durum panosu.
        management.MapGet("/exports", async (IUnitOfWork uow, MikroStore store, IPosSession session, string? status, int? limit, CancellationToken ct) =>
        {
            // Only the five listed statuses are accepted; a null status is passed through to the
            // store unchanged.
            if (status is not null and not ("pending" or "sending" or "sent" or "failed" or "unknown"))
                return ResultProblemMapper.ToProblem(Pellenex.Shared.Errors.Error.Validation("Geçersiz durum."));
            await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            try
            {
                // The limit defaults to 100 and is clamped to 1..500.
                var rows = await store.ListExportsAsync(session.BranchId, status, Math.Clamp(limit ?? 100, 1, 500), ct);
                return Results.Ok(rows);
            }
            finally { await uow.RollbackAsync(); }
        });

        management.MapPost("/exports/{id:guid}/retry", async (Guid id, MikroSalesExportService svc, CancellationToken ct) =>
        {
            // Retries by export id, unlike the resend route below, which works from a sale id.
            var r = await svc.RetryAsync(id, ct);
            return r.Match(e => Results.Ok(e));
        });

        management.MapPost("/exports/{id:guid}/mark-sent", async (Guid id, MikroSalesExportService svc, CancellationToken ct) =>
        {
            var r = await svc.MarkSentAsync(id, ct);
            return r.Match(e => Results.Ok(e));
        });

        // Same flow as the stock pull, but for kind cari_cek with MikroCariPullService. It has its
        // own two-hour guard and reports into the same runs list.
        management.MapPost("/pull-cari", async (
            IPosSession session,
            Pellenex.Application.Abstractions.ITenantContext tenant,
            Pellenex.Application.Abstractions.Tenancy.ITenantRegistry registry,
            IServiceScopeFactory scopes,
            Pellenex.Application.Abstractions.Tenancy.IBackgroundTenantScope backgroundTenant,
            IUnitOfWork uow,
            MikroStore store,
            Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime,
            ILoggerFactory logs) =>
        {
            var branchId = session.BranchId;
            var code = registry.Resolve(tenant.TenantId)?.Code;
            if (code is null)
                return ResultProblemMapper.ToProblem(Pellenex.Shared.Errors.Error.Unexpected("Tenant çözülemedi."));

            await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                var runs = await store.ListRunsAsync(branchId, 1, kind: "cari_cek");
                var last = runs.FirstOrDefault();
                if (last is not null && last.Status == "running"
                    && DateTime.UtcNow - last.StartedAtUtc < TimeSpan.FromHours(2))
                    return ResultProblemMapper.ToProblem(
                        Pellenex.Shared.Errors.Error.Conflict("Bir Mikro cari çekme işlemi zaten sürüyor."));
            }
            finally { await uow.RollbackAsync(); }

            var log = logs.CreateLogger("MikroCariPull");
            _ = Task.Run(async () =>
            {
                using var _ = backgroundTenant.Begin(code);
                try
                {
                    await using var scope = scopes.CreateAsyncScope();
                    var pull = scope.ServiceProvider.GetRequiredService<MikroCariPullService>();
                    var r = await pull.RunAsync(branchId, "manual", lifetime.ApplicationStopping);
                    if (r.IsFailure) log.LogWarning("Mikro elle cari çekme: {Error}", r.Error.Message);
                }
                catch (Exception ex) { log.LogError(ex, "Mikro elle cari çekme başarısız"); }
            });

            return Results.Accepted("/api/v1/integrations/mikro/runs");
        });

        // Başarısız bir satış satırını kuyruğa geri al.
        management.MapPost("/sales/{saleId:guid}/resend", async (Guid saleId, MikroSalesExportService svc, CancellationToken ct) =>
        {
            // Looks the queued export up by sale id so a failed sale can be resent without knowing
            // its export id.
            var r = await svc.RetrySaleAsync(saleId, ct);
            return r.Match(e => Results.Ok(e));
        });

        // Satış akışı uçları: oturum açmış her kullanıcıya açık, Mikro modülü gerekli.
        var pos = app.MapGroup("/api/v1/integrations/mikro")
            .RequireAuthorization()
            .RequireModule(LicenseModule.Mikro);

        // Bir satışın senkron durumu (satış sonu ekranı için).
        pos.MapGet("/sales/{saleId:guid}/status", async (Guid saleId, IUnitOfWork uow, MikroStore store, ISecretProtector protector, IPosSession session, CancellationToken ct) =>
        {
            // The pos group requires only authentication and the Mikro module, so every cashier
            // can reach the handlers below.
            await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            try
            {
                var s = await store.GetSettingsAsync(session.BranchId, protector, ct);
                // Missing or disabled settings are not an error: the caller gets 200 with
                // tracked=false and can skip showing a sync status.
                if (s is null || !s.Enabled)
                    return Results.Ok(new { tracked = false });
                var export = await store.GetSaleExportAsync(saleId, ct);
                // When tracking is on, the response carries the branch's EbelgeMikro setting next
                // to the sale's export record from the store.
                return Results.Ok(new
                {
                    tracked = true, s.EbelgeMikro,
                    export,
                });
            }
            finally { await uow.RollbackAsync(); }
        });

        // e-Belge fatura PDF'i.
        pos.MapGet("/sales/{saleId:guid}/invoice-pdf", async (Guid saleId, MikroEdocService svc, CancellationToken ct) =>
        {
            var r = await svc.GetPdfAsync(saleId, ct);
            // The N format writes the sale id as 32 hex digits without hyphens, giving a filename
            // such as fatura-<32 hex>.pdf.
            return r.Match(bytes => Results.File(bytes, "application/pdf", $"fatura-{saleId:N}.pdf"));
        });

        // Satır-düzeyi e-Belge talebi.
        pos.MapPost("/sales/{saleId:guid}/request-invoice", async (Guid saleId, MikroEdocService svc, CancellationToken ct) =>
        {
            // Besides the pos group rules, this route also requires the payment.collect
            // capability.
            var r = await svc.RequestAsync(saleId, ct);
            return r.Match(e => Results.Ok(e));
        })
        .RequireCapability("payment.collect");

        // Gerçek zamanlı Mikro bakiyesi — müşterinin canlı borcu.
        pos.MapGet("/customers/{customerId:guid}/balance", async (Guid customerId, MikroCariService svc, CancellationToken ct) =>
        {
            // The balance is returned as 200 directly, with no Result or Match step as the other
            // handlers use.
            var b = await svc.GetBalanceAsync(customerId, ct);
            return Results.Ok(b);
        });

        // Returns the builder passed in, after both groups have been added to it.
        return app;
    }
}
