/*
 * Waives or restores the service charge and/or cover fee on an open table-service sale, inside one
 * database transaction. WaiveAsync and RestoreAsync check their own inputs, then give RunAsync an
 * operation name, an idempotency payload and an apply delegate that edits the sale's waiver
 * fields. RunAsync locks the sale and answers replays of a recorded request id. It then checks
 * branch, status, table service, freeze state and approval, and runs the delegate. After that it
 * lets ServiceChargeSync recompute the charge lines, saves the sale and records the request id
 * before committing. Once the transaction has begun, every failure rolls it back and returns a
 * Result rather than throwing.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Adisyonda (masa servisinde) servis ücreti ve/veya kuver feragati. Yönetici onayı
/// (<see cref="SaleAdjustmentGuard"/>) ve nedensiz yapılamaz. Mali fişe giden adisyonlarda donar.
/// </summary>
public sealed record ServiceChargeWaiverResult(
    Guid SaleId, bool ServiceChargeWaived, bool CoverWaived, decimal GrandTotal);

public sealed class ServiceChargeWaiverService
{
    /// <summary>Feragat işleminin idempotency/onay kapsamı.</summary>
    public const string WaiveOperation = "sale.service_charge_waive";

    /// <summary>Feragatin geri alınmasının kapsamı.</summary>
    public const string RestoreOperation = "sale.service_charge_restore";

    /// <summary>
    /// The bounds match the check in WaiveAsync, applied after trimming, so 3 to 200 characters
    /// inclusive pass.
    /// </summary>
    public const string ReasonRequiredMessage = "Feragat nedeni zorunludur (en az 3, en fazla 200 karakter).";
    /// <summary>
    /// Returned when ServiceChargeSync.IsFrozenAsync reports the sale as frozen.
    /// </summary>
    public const string FrozenMessage = "Mali fiş işlemi başlamış ya da fişi kesilmiş adisyonda servis ücreti/kuver değiştirilemez.";
    /// <summary>
    /// Returned as Unprocessable when ServiceChargeSync.Applies is false for the sale.
    /// </summary>
    public const string NotTableServiceMessage = "Servis ücreti ve kuver yalnız masa servisinde uygulanır.";

    /// <summary>Sistem satırlarının elle değiştirilmesi yasaktır; kaldırma feragatla yapılır.</summary>
    public const string SystemLineLockedMessage =
        "Servis ücreti ve kuver satırı elle değiştirilemez; sunucu otomatik hesaplar. Kaldırmak için feragat kullanın.";

    private readonly IUnitOfWork uow;
    private readonly ISaleRepository sales;
    private readonly ServiceChargeSync serviceCharges;
    private readonly IPosSession session;
    private readonly IClock clock;
    private readonly ILogger<ServiceChargeWaiverService> logger;
    /// <summary>
    /// These four dependencies default to null. currentUser being null sends a null role to
    /// SaleAdjustmentGuard, and approvals and users are passed on as they are. A null idempotency
    /// store only fails a call that supplies a request id.
    /// </summary>
    private readonly ICurrentUser? currentUser;
    private readonly IActionApprovalRepository? approvals;
    private readonly IUserRepository? users;
    private readonly IIdempotencyStore? idempotency;

    public ServiceChargeWaiverService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ServiceChargeSync serviceCharges,
        IPosSession session,
        IClock clock,
        ILogger<ServiceChargeWaiverService> logger,
        ICurrentUser? currentUser = null,
        IActionApprovalRepository? approvals = null,
        IUserRepository? users = null,
        IIdempotencyStore? idempotency = null)
    {
        this.uow = uow;
        this.sales = sales;
        this.serviceCharges = serviceCharges;
        this.session = session;
        this.clock = clock;
        this.logger = logger;
        this.currentUser = currentUser;
        this.approvals = approvals;
        this.users = users;
        this.idempotency = idempotency;
    }

    public Task<Result<ServiceChargeWaiverResult>> WaiveAsync(
        Guid saleId, bool waiveServiceCharge, bool waiveCover, string? reason,
        Guid? requestId = null, string? approvalToken = null, CancellationToken ct = default)
    {
        // A null reason becomes empty and is rejected. "  ok  " trims to "ok", length 2, and is
        // also rejected.
        var trimmed = reason?.Trim() ?? string.Empty;
        if (trimmed.Length is < 3 or > 200)
            return Task.FromResult(Result.Failure<ServiceChargeWaiverResult>(Error.Validation(ReasonRequiredMessage)));

        // With both flags false the apply delegate would change only the audit fields, so the
        // request is refused.
        if (!waiveServiceCharge && !waiveCover)
            return Task.FromResult(Result.Failure<ServiceChargeWaiverResult>(
                Error.Validation("Servis ücreti ya da kuverden en az biri seçilmelidir.")));

        // The trimmed reason and the approval token are part of the hash. Reusing a request id
        // with a different token or reason is therefore a conflict, while extra surrounding
        // whitespace is not.
        return RunAsync(WaiveOperation, saleId, requestId,
            payload: new
            {
                saleId,
                waiveServiceCharge,
                waiveCover,
                reason = trimmed,
                approvalToken,
            },
            reason: trimmed, approvalToken,
            apply: (sale, approvedBy) =>
            {
                // Flags are only ever set here, never cleared. Waiving just the cover keeps an
                // earlier service-charge waiver, but the reason, user, approver and time are
                // overwritten with this call's values.
                if (waiveServiceCharge) sale.ServiceChargeWaived = true;
                if (waiveCover) sale.CoverWaived = true;
                sale.ServiceWaiverReason = trimmed;
                sale.ServiceWaivedBy = session.UserId;
                sale.ServiceWaiverApprovedBy = approvedBy;
                sale.ServiceWaivedAtUtc = clock.UtcNow;
                logger.LogInformation(
                    "{UserId} kullanıcısı {SaleId} adisyonunda feragat etti: servis {Service}, kuver {Cover}; onaylayan {ApprovedBy}, neden: {Reason}",
                    session.UserId, sale.Id, waiveServiceCharge, waiveCover, approvedBy, trimmed);
            }, ct: ct);
    }

    /// <summary>Feragati geri alır; ücretler yeniden sunucu tarafından hesaplanır.</summary>
    public Task<Result<ServiceChargeWaiverResult>> RestoreAsync(
        Guid saleId, Guid? requestId = null, string? approvalToken = null,
        CancellationToken ct = default)
        => RunAsync(RestoreOperation, saleId, requestId,
            payload: new { saleId, approvalToken },
            reason: "Feragat geri alındı", approvalToken,
            apply: (sale, approvedBy) =>
            {
                // Both flags and all audit fields are cleared, whichever of the two was waived.
                // The guard still receives the fixed reason text passed above.
                sale.ServiceChargeWaived = false;
                sale.CoverWaived = false;
                sale.ServiceWaiverReason = null;
                sale.ServiceWaivedBy = null;
                sale.ServiceWaiverApprovedBy = null;
                sale.ServiceWaivedAtUtc = null;
                logger.LogInformation(
                    "{UserId} kullanıcısı {SaleId} adisyonunda servis/kuver feragatini geri aldı; onaylayan {ApprovedBy}.",
                    session.UserId, sale.Id, approvedBy);
            }, ct: ct);

    private async Task<Result<ServiceChargeWaiverResult>> RunAsync(
        string operation, Guid saleId, Guid? requestId, object payload,
        string reason, string? approvalToken,
        Action<Sale, Guid?> apply, CancellationToken ct)
    {
        // A null id means "no idempotency", but an explicit Guid.Empty is rejected as invalid.
        if (requestId == Guid.Empty)
            return Result.Failure<ServiceChargeWaiverResult>(Error.Validation("İşlem kimliği boş olamaz."));

        if (requestId is not null && idempotency is null)
            return Result.Failure<ServiceChargeWaiverResult>(
                Error.Unexpected("İdempotency deposu hazır değil."));

        // The hash is computed before the transaction opens and stays null when no request id is
        // given.
        var hash = requestId is null ? null : IdempotencyHasher.Compute(payload);

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The sale row is locked before the idempotency lookup. A concurrent request with the
            // same id that already committed is then seen as a replay instead of being applied
            // twice. An unknown sale returns not_found even on a replay.
            var sale = await sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null)
                return await FailAsync(new Error("not_found", "Adisyon bulunamadı."), ct);

            if (requestId is { } replayId)
            {
                var replay = await idempotency!.TryGetAsync(operation, replayId, ct).ConfigureAwait(false);
                if (replay is not null)
                {
                    // A replay changes nothing, so the transaction is rolled back. A matching hash
                    // returns the sale's current state, not a stored copy of the first response.
                    await uow.RollbackAsync(ct).ConfigureAwait(false);
                    return replay.PayloadHash == hash
                        ? Result.Success(ToResult(sale))
                        : Result.Failure<ServiceChargeWaiverResult>(
                            Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                }
            }

            // The checks run in a fixed order, and the first failing one decides the error
            // returned.
            if (SaleBranchGuard.Check(sale, session.BranchId) is { } branchError)
                return await FailAsync(branchError, ct);

            if (sale.Status != SaleStatus.Open)
                return await FailAsync(Error.Conflict("Adisyon açık değil; servis ücreti/kuver değiştirilemez."), ct);

            if (!ServiceChargeSync.Applies(sale))
                return await FailAsync(Error.Unprocessable(NotTableServiceMessage), ct);

            if (await serviceCharges.IsFrozenAsync(sale, ct).ConfigureAwait(false))
                return await FailAsync(Error.Conflict(FrozenMessage), ct);

            // The approval scope is always WaiveOperation, even for a restore, while the
            // idempotency record uses the operation argument.
            var decision = await SaleAdjustmentGuard.AuthorizeAsync(
                WaiveOperation, approvalToken, session.UserId, currentUser?.Role,
                new AdjustmentReasonDecision(null, "ServiceChargeWaiver",
                    "Servis/kuver feragati", reason, false),
                sale.Id, approvals, users, ct, clock.UtcNow).ConfigureAwait(false);
            if (decision.IsFailure)
                return await FailAsync(decision.Error!, ct);

            // The sale is changed in memory only after authorization succeeds, so a denied request
            // never alters it.
            apply(sale, decision.Value!.ApprovedBy);

            // The charge lines are recomputed from the new flags. An error here rolls back,
            // discarding the in-memory edits.
            var syncError = await serviceCharges.EnsureAsync(sale, ct).ConfigureAwait(false);
            if (syncError is not null)
                return await FailAsync(syncError, ct);

            sale.UpdatedBy = session.UserId;
            await sales.UpdateAsync(sale, ct).ConfigureAwait(false);

            // The request id is recorded in the same transaction, so it commits or rolls back
            // together with the sale change.
            if (requestId is { } newId)
                await idempotency!.RecordAsync(operation, newId, hash!, sale.Id, ct).ConfigureAwait(false);

            await uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ToResult(sale));
        }
        catch (Exception ex) when (ex is System.Data.Common.DbException dbEx
            && dbEx.SqlState == "23505"
            && requestId is not null
            && IdempotencyConstraint.IsViolation(dbEx))
        {
            // Eşzamanlı idempotent yeniden deneme: kayıt sahibi kazandı, işi geri al.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // A concurrent request with the same id recorded first and hit the idempotency
            // constraint. On retry this caller finds that record as a replay. The rollback uses
            // CancellationToken.None so a cancelled token cannot skip it.
            return Result.Failure<ServiceChargeWaiverResult>(
                Error.Conflict("Eşzamanlı işlem çakıştı; yeniden deneyin."));
        }
        catch (Exception ex)
        {
            // Any other exception, cancellation included, is logged and reported as Unexpected
            // after a rollback that ignores the token.
            logger.LogError(ex, "Servis ücreti/kuver feragati kaydedilemedi: {Operation} {SaleId}", operation, saleId);
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<ServiceChargeWaiverResult>(
                Error.Unexpected("İşlem kaydedilemedi. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>
    /// GrandTotal is read after EnsureAsync, so it reflects the recomputed charges.
    /// </summary>
    private static ServiceChargeWaiverResult ToResult(Sale sale)
        => new(sale.Id, sale.ServiceChargeWaived, sale.CoverWaived, sale.GrandTotal);

    /// <summary>
    /// Rolls back with the caller's token, unlike the catch blocks in RunAsync, and wraps the error
    /// in a failed Result.
    /// </summary>
    private async Task<Result<ServiceChargeWaiverResult>> FailAsync(Error error, CancellationToken ct)
    {
        await uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<ServiceChargeWaiverResult>(error);
    }
}
