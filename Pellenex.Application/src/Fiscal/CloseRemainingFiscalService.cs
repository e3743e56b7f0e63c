/*
 * Closes the unpaid remainder of a partly paid open sale without printing a fiscal receipt. Only
 * an Admin or Manager can do this, and every payment must pass through the normal payment flow.
 * ExecuteAsync first checks the role, the reason text and the session user. It then hands RunAsync
 * to FiscalHelpers.WriteAsync. RunAsync checks the shift, the sale and its payments, and applies
 * the payments through CloseSaleWithPaymentService. Afterwards it writes a Completed
 * "SaleCloseManual" fiscal transaction as the audit record and logs a warning.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Cash;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Common;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Fiscal;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Status, GrandTotal and PaidTotal are read from the sale after the payments are applied, so they
/// show its state after the close.
/// </summary>
public sealed record FiscalCloseRemainingResult(Guid SaleId, string Status, decimal GrandTotal, decimal PaidTotal, Guid AuditId);

/// <summary>
/// "Kalan tutarı kapat" — yalnız Yönetici. SADECE adisyonda SIFIRDAN BÜYÜK PaidTotal birikimi
/// olduğunda tek atımlık, rapor-görünür audit-only "SaleCloseManual" kaydı.
///
///  - YENİ FİŞ YOK; ödenen tutar NORMAL Ödeme Al akışıyla düşülür
///    (CloseSaleWithPaymentService.ApplyPaymentsAsync).
///  - fiscal_transactions.Kind='SaleCloseManual' — Status Completed (audit, Sale-only).
///  - Yetki: serviste role kontrolü; yalnız yönetici rolleri.
///  - Guard'lar: açık vardiya, şube, açık adisyon, aktif fiscal tx yok, ödenmemiş hesap grubu yok,
///    bekleyen kalem yok; ödeme toplamı kalan tutara eşit.
///  - Atomik yazma (FiscalHelpers.WriteAsync).
/// </summary>
public sealed class CloseRemainingFiscalService
{
    /// <summary>
    /// Returned when the sale has no paid amount above Tolerance, so this path cannot close a sale
    /// that has received nothing.
    /// </summary>
    public const string FreshSaleMessage = "Hiç ödeme alınmamış adisyon fişsiz kapatılamaz; yazar kasadan (ÖKC) tahsil edin.";
    public const string NotManagerMessage = "Kalan tutarı yalnız yönetici fişsiz kapatabilir.";

    /// <summary>
    /// Half a kuruş, so rounding dust counts as zero. For example, a remaining amount of 0.004 is
    /// treated as nothing left to close.
    /// </summary>
    private const decimal Tolerance = 0.005m;

    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly IFiscalTransactionRepository _transactions;
    private readonly CloseSaleWithPaymentService _close;
    private readonly ICashSessionRepository _cashSessions;
    private readonly IPosSession _session;
    private readonly ICurrentUser _user;
    private readonly IClock _clock;
    private readonly ILogger<CloseRemainingFiscalService> _logger;
    /// <summary>
    /// Both are optional. A null terminal repository is passed to CurrentShift as is, and a null
    /// bill group repository skips the bill group check.
    /// </summary>
    private readonly ITerminalRepository? _terminals;
    private readonly IBillGroupRepository? _billGroups;

    public CloseRemainingFiscalService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ISaleItemRepository items,
        IFiscalTransactionRepository transactions,
        CloseSaleWithPaymentService close,
        ICashSessionRepository cashSessions,
        IPosSession session,
        ICurrentUser user,
        IClock clock,
        ILogger<CloseRemainingFiscalService> logger,
        ITerminalRepository? terminals = null,
        IBillGroupRepository? billGroups = null)
    {
        _uow = uow;
        _sales = sales;
        _items = items;
        _transactions = transactions;
        _close = close;
        _cashSessions = cashSessions;
        _session = session;
        _user = user;
        _clock = clock;
        _logger = logger;
        _terminals = terminals;
        _billGroups = billGroups;
    }

    /// <summary>
    /// Runs the checks that need no database before opening the write, so a wrong role or a bad
    /// reason fails without touching the sale.
    /// </summary>
    public Task<Result<FiscalCloseRemainingResult>> ExecuteAsync(FiscalCloseRemainingRequest request, CancellationToken ct = default)
    {
        if (_user.Role is not (UserRole.Admin or UserRole.Manager))
            return Task.FromResult(Result.Failure<FiscalCloseRemainingResult>(Error.Forbidden(NotManagerMessage)));

        // The reason is trimmed before its length is measured. A reason of "  ab  " becomes "ab",
        // which is too short and is rejected.
        var reason = request.Reason?.Trim();
        if (string.IsNullOrEmpty(reason) || reason.Length < 3)
            return Task.FromResult(Result.Failure<FiscalCloseRemainingResult>(Error.Validation("Gerekçe zorunludur (en az 3 karakter).")));
        if (reason.Length > 200)
            return Task.FromResult(Result.Failure<FiscalCloseRemainingResult>(Error.Validation("Gerekçe 200 karakteri geçemez.")));

        if (_session.UserId is not Guid managerId)
            return Task.FromResult(Result.Failure<FiscalCloseRemainingResult>(Error.Validation("Aktif kullanıcı yok")));

        // The shift, sale and payment checks and all writes run inside this wrapper, and the
        // validated reason and manager id are passed in.
        return FiscalHelpers.WriteAsync(_uow, _logger, "ÖKC kalan tutar kapatma",
            () => RunAsync(request, reason, managerId, ct), ct);
    }

    private async Task<Result<FiscalCloseRemainingResult>> RunAsync(FiscalCloseRemainingRequest request, string reason, Guid managerId, CancellationToken ct)
    {
        CashSession? shift = await CurrentShift.FindAsync(_cashSessions, _terminals, _session, true, ct).ConfigureAwait(false);
        if (shift is null)
            return Result.Failure<FiscalCloseRemainingResult>(Error.ShiftRequired());

        // The sale is loaded through LockForUpdateAsync before any total is read, so every check
        // below and the payment step work on this one instance.
        var sale = await _sales.LockForUpdateAsync(request.SaleId, ct).ConfigureAwait(false);
        if (sale is null)
            return Result.Failure<FiscalCloseRemainingResult>(Error.NotFound("Adisyon"));

        var branchError = SaleBranchGuard.Check(sale, _session.BranchId);
        if (branchError is not null)
            return Result.Failure<FiscalCloseRemainingResult>(branchError);

        if (sale.Status != SaleStatus.Open)
            return Conflict("Adisyon açık değil.");

        var activeError = await FiscalSaleGuard.EnsureNoActiveAsync(_transactions, sale.Id, ct).ConfigureAwait(false);
        if (activeError is not null)
            return Result.Failure<FiscalCloseRemainingResult>(activeError);

        // This check must come before the remaining-amount check, so an unpaid sale gets the
        // specific no-receipt message.
        if (sale.PaidTotal <= Tolerance)
            return Conflict(FreshSaleMessage);

        // For example, GrandTotal 150.00 with PaidTotal 100.00 leaves 50.00 to close.
        var remaining = sale.GrandTotal - sale.PaidTotal;
        if (remaining <= Tolerance)
            return Conflict("Adisyonda kalan tutar yok; sıfır bakiye kapatma kullanılır.");

        // Any group that is not paid blocks the close. Fully paid groups do not.
        if (_billGroups is not null
            && (await _billGroups.ListGroupsBySaleAsync(sale.Id, false, ct).ConfigureAwait(false)).Any(g => !g.IsPaid))
            return Conflict("Hesap grupları kurulu; grup üzerinden tahsil edin veya grupları sıfırlayın.");

        var items = await _items.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
        // A held item means part of the order is still waiting, so the sale is rejected until that
        // item is sent or cancelled.
        if (items.Any(SaleItemPrepStates.IsHeld))
            return Conflict("Bekleyen (marş verilmemiş) kalemler var; önce gönderin veya iptal edin.");

        if (request.Payments.Count == 0)
            return Result.Failure<FiscalCloseRemainingResult>(Error.Validation("Ödeme yok"));

        var foreignError = ForeignCash.RejectIfAny(request.Payments);
        if (foreignError is not null)
            return Result.Failure<FiscalCloseRemainingResult>(foreignError);

        foreach (var payment in request.Payments)
        {
            // Each line must have a defined method, a strictly positive amount and a change value
            // that is not negative. A zero amount is rejected here.
            if (!Enum.IsDefined(payment.Method) || payment.Amount <= 0m || payment.ChangeGiven < 0m)
                return Result.Failure<FiscalCloseRemainingResult>(Error.Validation("Ödeme yöntemi/tutarı geçersiz"));
        }

        // Payments must match the remaining amount within Tolerance. With 50.00 remaining, 30.00
        // plus 20.004 passes, but 30.00 plus 20.01 fails.
        if (Math.Abs(request.Payments.Sum(p => p.Amount) - remaining) > Tolerance)
            return Result.Failure<FiscalCloseRemainingResult>(Error.Validation($"Ödeme toplamı kalan tutara ({remaining:0.00}) eşit olmalı."));

        // The payments are posted with the same logic as normal payment taking. If that fails, its
        // error is returned and no audit record is written.
        var applied = await _close.ApplyPaymentsAsync(sale, shift, request.Payments, null, null, true, ct, null).ConfigureAwait(false);
        if (applied.IsFailure)
            return Result.Failure<FiscalCloseRemainingResult>(applied.Error);

        // The audit record has a fresh BasketId and an empty basket, because no receipt exists.
        // TotalKurus uses the remaining amount computed before the payments were applied.
        var audit = new FiscalTransaction
        {
            Id = Guid.NewGuid(),
            TerminalId = shift.TerminalId,
            BranchId = sale.BranchId,
            CashierId = managerId,
            Kind = "SaleCloseManual",
            Status = FiscalTransactionStatus.Completed,
            BasketId = Guid.NewGuid(),
            TotalKurus = FiscalUnits.ToKurus(remaining),
            TargetSaleId = sale.Id,
            SaleId = sale.Id,
            Request = FiscalJson.Serialize(new
            {
                Reason = reason,
                ManagerId = managerId,
                ClosedAtUtc = _clock.UtcNow,
                RemainingKurus = FiscalUnits.ToKurus(remaining),
                Payments = request.Payments,
            }),
            Basket = "{}",
            Error = "Yönetici kalan tutarı fişsiz kapattı (fiş kesilmedi): " + reason,
            Attempts = 0,
            CompletedAtUtc = _clock.UtcNow,
            CreatedBy = managerId,
            UpdatedBy = managerId,
        };
        // The insert happens only after ApplyPaymentsAsync has succeeded, inside the same
        // WriteAsync call as the payment write.
        await _transactions.InsertAsync(audit, ct).ConfigureAwait(false);

        _logger.LogWarning(
            "ÖKC'siz kalan tutar kapatma: yönetici {ManagerId}, adisyon {SaleId}, kalan {Remaining} TL, gerekçe: {Reason}. Fiş kesilmedi.",
            managerId, sale.Id, remaining, reason);

        return Result.Success(new FiscalCloseRemainingResult(sale.Id, sale.Status.ToString(), sale.GrandTotal, sale.PaidTotal, audit.Id));
    }

    /// <summary>
    /// Wraps a message as a Conflict failure. The sale-state guards above use it.
    /// </summary>
    internal static Result<FiscalCloseRemainingResult> Conflict(string message)
        => Result.Failure<FiscalCloseRemainingResult>(Error.Conflict(message));
}
