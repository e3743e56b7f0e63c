/*
 * Opens a waiter call or bill request for the table behind a guest's QR secret. RequestAsync
 * resolves the guest session, skips creation when a call of the same kind is already open for the
 * table, enforces a per-table cooldown, and inserts the call, all in one ReadCommitted unit of
 * work. Only after that commit does it run the follow-up steps. For a bill request it marks the
 * table's open sale as bill-requested in a second, separate unit of work, and then it broadcasts
 * the new call. Failures in these follow-up steps are logged and do not change the Created result
 * returned to the guest.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Realtime;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

/// <summary>Misafirin QR üzerinden masa çağrısı açtığı servis.</summary>
public sealed class TableCallGuestService
{
    /// <summary>Aynı masa + tür için iki istek arasındaki asgari süre. Kötüye kullanımı
    /// engeller.</summary>
    public const int CooldownSeconds = 60;

    private IUnitOfWork _uow;
    private QrGuestOrderService _guest;
    private ITableCallRepository _calls;
    private ISaleRepository _sales;
    private RequestBillService _requestBill;
    private IClock _clock;
    private IRealtimeBroadcaster _broadcaster;
    private ITenantContext _tenant;
    private ILogger<TableCallGuestService> _logger;
    private ITableVisitRepository _visits;

    public TableCallGuestService(
        IUnitOfWork uow,
        QrGuestOrderService guest,
        ITableCallRepository calls,
        ISaleRepository sales,
        RequestBillService requestBill,
        IClock clock,
        IRealtimeBroadcaster broadcaster,
        ITenantContext tenant,
        ILogger<TableCallGuestService> logger,
        ITableVisitRepository visits)
    {
        _visits = visits;
        _uow = uow;
        _guest = guest;
        _calls = calls;
        _sales = sales;
        _requestBill = requestBill;
        _clock = clock;
        _broadcaster = broadcaster;
        _tenant = tenant;
        _logger = logger;
    }

    /// <summary>
    /// "Garson çağır" / "Hesap iste" isteği.
    /// Misafirin oturumu yoksa / süresi dolduysa <c>session_expired</c> fail döner.
    /// </summary>
    public async Task<Result<GuestCallResult>> RequestAsync(string secret, string? kindText, CancellationToken ct = default)
    {
        // A null kind means the text was not recognised; it is rejected before any unit of work is
        // opened.
        var kind = TableCallKinds.Parse(kindText);
        if (kind is null)
            return Result.Failure<GuestCallResult>(new Error("unprocessable", "Geçersiz istek türü."));

        // Every exit inside the following try either commits or rolls back this unit of work,
        // including the early returns.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        // These are declared outside the try so that the bill marking and the broadcast can use
        // them after the commit.
        Guid callId;
        Guid tableId;
        Guid branchId;
        try
        {
            // When no session is found, the unit of work is still committed, not rolled back,
            // before the session_expired failure is returned.
            var session = await _guest.ResolveSessionAsync(secret, true, ct).ConfigureAwait(false);
            if (session is null)
            {
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                return Result.Failure<GuestCallResult>(new Error(
                    "session_expired",
                    "Oturumunuzun süresi doldu. Sipariş istemek için yeniden başlatın."));
            }

            tableId = session.TableId;
            branchId = session.BranchId;
            var now = _clock.UtcNow;

            // A repeat tap while a call is still open counts as success with AlreadyOpen and
            // inserts nothing. The cooldown below therefore only applies once the previous call is
            // no longer open.
            var existing = await _calls.FindOpenForUpdateAsync(tableId, kind, ct).ConfigureAwait(false);
            if (existing is not null)
            {
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                return Result.Success(new GuestCallResult(
                    GuestCallOutcome.AlreadyOpen,
                    kind == "Bill"
                        ? "Hesap isteğiniz zaten iletildi. Lütfen bekleyin."
                        : "Garson çağrınız zaten iletildi. Lütfen bekleyin.",
                    kind));
            }

            var last = await _calls.LastCreatedAtAsync(tableId, kind, ct).ConfigureAwait(false);
            // If the last call was at 12:00:00 and now is 12:00:45, the gap is 45s, which is under
            // 60, so the result is rate_limited. At 12:01:00 the gap equals 60 and passes. With no
            // earlier call, last is null and the check is skipped.
            if (last is { } lastAt && now - lastAt < TimeSpan.FromSeconds(CooldownSeconds))
            {
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                return Result.Failure<GuestCallResult>(new Error(
                    "rate_limited", "Çok sık istek gönderdiniz. Lütfen bir dakika sonra tekrar deneyin."));
            }

            // The insert is stamped with the same now used for the cooldown check, so the next
            // request's cooldown is measured from this exact value.
            callId = await _calls.InsertAsync(
                branchId, tableId, session.VisitId, session.Id, kind, now, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when ct is what caused the
            // failure; the original exception is then rethrown.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        // Hesap isteği, masanın açık adisyonunu da hesap istendi durumuna taşır.
        if (kind == "Bill")
            await MarkBillRequestedAsync(tableId, ct).ConfigureAwait(false);

        // Publishing happens only after the commit, so listeners never see a call that could still
        // be rolled back.
        await TableCallBroadcast.PublishAsync(
            _broadcaster, _clock, _tenant, _logger, callId, branchId, tableId, kind, "Open", "insert", ct)
            .ConfigureAwait(false);

        return Result.Success(new GuestCallResult(
            GuestCallOutcome.Created,
            kind == "Bill"
                ? "Hesap isteğiniz iletildi. Birazdan yanınızda olacak."
                : "Garson çağrınız iletildi. Birazdan yanınızda olacak.",
            kind));
    }

    /// <summary>
    /// QR hesap isteği, masanın açık adisyonunu POS'taki hesap istemiyle aynı duruma taşır.
    /// Açık adisyon yoksa sessizce geçilir: çağrı zaten yazıldı. Hatalar yalnızca loglanır.
    /// </summary>
    private async Task MarkBillRequestedAsync(Guid tableId, CancellationToken ct)
    {
        try
        {
            // A fresh unit of work is needed because the one in RequestAsync was already
            // committed.
            await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
            Guid? saleId;
            try
            {
                // A joined table's bill stands on the group's primary table.
                var primary = await Tables.TableVisitLifecycle.ResolvePrimaryTableAsync(_visits, tableId, ct).ConfigureAwait(false);
                var sale = await _sales.FindOpenByTableAsync(primary, ct).ConfigureAwait(false);
                saleId = sale?.Id;
            }
            finally
            {
                // The lookup only reads, so it is always rolled back. This releases the unit of
                // work before RequestBillService runs.
                await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }

            // With no open sale on the primary table, nothing is marked; the call itself has
            // already been saved.
            if (saleId is not { } id)
                return;

            await _requestBill.ExecuteAsync(id, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation ends here, so the guest still gets a Created
            // result.
            _logger.LogWarning(ex, "{TableId} masası için QR hesap isteği adisyona işlenemedi", tableId);
        }
    }
}
