/*
 * Marks one bill line as complimentary within a single ReadCommitted unit of work. The request is
 * pre-checked before the transaction opens. Inside it, the reason is resolved, the sale is locked
 * and an earlier result is replayed if the request id was already used. Guards then run in order;
 * if all pass, the line, bill-group shares, service charge and sale totals are updated, and the
 * audit row and idempotency record are written before commit. A failure after BeginAsync rolls
 * back, mostly through FailAsync. A unique-key clash on the idempotency record is settled by
 * reading the stored result.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Loyalty;
using Pellenex.Application.Services.Sales.BillGroups;
using Pellenex.Application.Fiscal;
using Microsoft.Extensions.Logging;
using Pellenex.Application.Security;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Sales;

/// <summary>Adisyon kalemini ikram eder: ücretsiz kalır, toplamdan düşer, stok çıkmaz.</summary>
public sealed class CompSaleItemService(
    IUnitOfWork uow,
    ISaleRepository sales,
    ISaleItemRepository items,
    IPosSession session,
    ILogger<CompSaleItemService> logger,
    IIdempotencyStore? idempotency = null,
    IAdjustmentReasonRepository? reasons = null,
    ISaleItemAdjustmentRepository? adjustments = null,
    IActionApprovalRepository? approvals = null,
    IUserRepository? users = null,
    ICurrentUser? currentUser = null,
    IBillGroupRepository? billGroups = null,
    IClock? clock = null,
    ISaleDiscountRepository? saleDiscounts = null,
    IFiscalTransactionRepository? fiscalTransactions = null,
    ServiceChargeSync? serviceCharges = null)
{
    public async Task<Result<SaleAdjustmentResult>> ExecuteAsync(
        Guid saleId,
        Guid saleItemId,
        string? reason = null,
        CancellationToken ct = default,
        Guid? requestId = null,
        string? reasonCode = null,
        string? reasonText = null,
        string? approvalToken = null)
    {
        // A null requestId turns idempotency off, but an explicit Guid.Empty is rejected before
        // any transaction starts.
        if (requestId == Guid.Empty)
        {
            return Result.Failure<SaleAdjustmentResult>(Error.Validation("İşlem kimliği boş olamaz."));
        }

        // The null-forgiving uses of idempotency below rely on this check whenever a request id is
        // present.
        if (requestId.HasValue && idempotency is null)
        {
            return Result.Failure<SaleAdjustmentResult>(Error.Unexpected("İdempotency deposu hazır değil."));
        }

        // Early rejection only when the role is known, lacks "sale.comp" and no approval token is
        // given; AuthorizeAsync still performs the full check later. With no current user this
        // step is skipped.
        if (currentUser?.Role is { } preRole
            && !Capabilities.Has(preRole, "sale.comp")
            && string.IsNullOrWhiteSpace(approvalToken))
        {
            return Result.Failure<SaleAdjustmentResult>(Error.Forbidden("Bu işlem için yönetici onayı gerekir."));
        }

        // The hash covers every input, including the approval token, so reusing a request id with
        // any changed argument is treated as a conflict. It stays null when no request id is
        // given.
        var payloadHash = requestId is null
            ? null
            : IdempotencyHasher.Compute(new { saleId, saleItemId, reason, reasonCode, reasonText, approvalToken });

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            var resolvedReason = await SaleAdjustmentGuard
                .ResolveReasonAsync(reasons, "Comp", reasonCode, reasonText, reason, ct).ConfigureAwait(false);
            if (resolvedReason.IsFailure)
            {
                return await FailAsync(resolvedReason.Error, ct);
            }

            // The sale is locked before the replay lookup, so the lookup runs while this request
            // holds the sale.
            var sale = await sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null)
            {
                return await FailAsync(new Error("not_found", "Adisyon bulunamadı."), ct);
            }

            if (requestId is { } rid)
            {
                var replay = await idempotency!.TryGetAsync("sale.comp", rid, ct).ConfigureAwait(false);
                if (replay is not null)
                {
                    // A replay returns before any guard runs. It yields the stored ResultId with
                    // the sale's current status, or a conflict when the payload hash differs.
                    await uow.RollbackAsync(ct).ConfigureAwait(false);
                    return replay.PayloadHash == payloadHash
                        ? Result.Success(new SaleAdjustmentResult(replay.ResultId, sale.Status))
                        : Result.Failure<SaleAdjustmentResult>(
                            Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                }
            }

            if (SaleBranchGuard.Check(sale, session.BranchId) is { } forbidden)
            {
                return await FailAsync(forbidden, ct);
            }

            if (sale.Status != SaleStatus.Open)
            {
                return await FailAsync(Error.Conflict("Adisyon kapalı; ikram yapılamaz."), ct);
            }

            var activeFiscal = await FiscalSaleGuard.EnsureNoActiveAsync(fiscalTransactions, saleId, ct).ConfigureAwait(false);
            if (activeFiscal is not null)
            {
                return await FailAsync(activeFiscal, ct);
            }

            // Any existing sale-level discount blocks the comp; the guard returns the error, or
            // null when none exists.
            var discountBlock = await SaleDiscountGuard.EnsureNoneAsync(saleDiscounts, saleId, ct).ConfigureAwait(false);
            if (discountBlock is not null)
            {
                return await FailAsync(discountBlock, ct);
            }

            var item = await items.GetByIdAsync(saleItemId, ct).ConfigureAwait(false);
            // A line belonging to a different sale is reported as not found rather than as a
            // conflict.
            if (item is null || item.SaleId != saleId)
            {
                return await FailAsync(new Error("not_found", "Adisyon kalemi bulunamadı."), ct);
            }

            if (item.IsComplimentary)
            {
                return await FailAsync(Error.Conflict("Bu kalem zaten ikram."), ct);
            }

            // System product lines such as service charge or cover are recalculated by the server
            // and cannot be comped.
            if (SystemProducts.IsSystem(item.ProductId))
            {
                return await FailAsync(
                    Error.Conflict(
                        "Servis ücreti ve kuver satırı elle değiştirilemez; sunucu otomatik hesaplar. Kaldırmak için feragat kullanın."), ct);
            }

            if (await BillGroupGuard.EnsureItemMutableAsync(billGroups, saleId, saleItemId, ct).ConfigureAwait(false)
                is { } groupBlocked)
            {
                return await FailAsync(groupBlocked, ct);
            }

            // Approval is checked after the item guards. Its result supplies ApprovedBy and
            // ApprovalId for the audit row; the clock time is passed only when a clock is
            // injected.
            var approval = await SaleAdjustmentGuard.AuthorizeAsync(
                "sale.comp", approvalToken, session.UserId, currentUser?.Role, resolvedReason.Value,
                saleId, approvals, users, ct, clock?.UtcNow).ConfigureAwait(false);
            if (approval.IsFailure)
            {
                return await FailAsync(approval.Error, ct);
            }

            var amount = item.LineTotal;
            if (sale.PaidTotal > 0 && sale.GrandTotal - amount < sale.PaidTotal)
            {
                return await FailAsync(Error.Conflict("Ödenen tutarın altına düşüren düzeltme yapılamaz; önce iade gerekir."), ct);
            }

            SaleTotalsCalculator.RecalculateLine(item, item.Quantity, true);
            item.UpdatedBy = session.UserId;
            await items.UpdateAsync(item, ct).ConfigureAwait(false);

            // Open bill-group shares are recomputed after the item is saved, using clock time or
            // else the system UTC time.
            var billReject = await BillGroupGuard.RecomputeOpenSharesAsync(
                    billGroups, saleId, item, session.UserId, clock?.UtcNow ?? DateTime.UtcNow, ct)
                .ConfigureAwait(false);
            if (billReject is not null)
            {
                return await FailAsync(billReject, ct);
            }

            // The service charge sync is optional. Its changes are picked up by the item list that
            // is read again below.
            var serviceChargeError = serviceCharges is not null
                ? await serviceCharges.EnsureAsync(sale, ct).ConfigureAwait(false)
                : null;
            if (serviceChargeError is not null)
            {
                return await FailAsync(serviceChargeError, ct);
            }

            // Totals are rebuilt from a fresh list of lines rather than the in-memory item, so
            // rows changed by the steps above are included.
            var refreshedItems = await items.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
            SaleTotalsCalculator.ApplyTotals(sale, refreshedItems);
            sale.UpdatedBy = session.UserId;
            await sales.UpdateAsync(sale, ct).ConfigureAwait(false);

            // Denetim izi kalemle aynı transaksiyonda yazılır.
            if (adjustments is not null)
            {
                // The kitchen stage and stock disposition are fixed values, since a comp moves no
                // stock. ActorUserId falls back to Guid.Empty when the session has no user.
                await adjustments.InsertAsync(new SaleItemAdjustment
                {
                    BranchId = sale.BranchId,
                    SaleId = saleId,
                    SaleItemId = saleItemId,
                    Kind = "Comp",
                    Quantity = item.Quantity,
                    Amount = amount,
                    ReasonId = resolvedReason.Value.Reason?.Id,
                    ReasonCode = resolvedReason.Value.Code,
                    ReasonText = resolvedReason.Value.Text,
                    KitchenStage = "NotSent",
                    StockDisposition = "None",
                    ActorUserId = session.UserId ?? Guid.Empty,
                    ApprovedBy = approval.Value.ApprovedBy,
                    ApprovalId = approval.Value.ApprovalId,
                    RequestId = requestId,
                    CreatedBy = session.UserId,
                    UpdatedBy = session.UserId,
                }, ct).ConfigureAwait(false);
            }

            // Recorded before commit with the sale id as ResultId, so a concurrent request using
            // the same id fails on the unique key and reaches the handler below.
            if (requestId is { } okRid)
            {
                await idempotency!.RecordAsync(
                        "sale.comp", okRid, payloadHash!, sale.Id, ct)
                    .ConfigureAwait(false);
            }

            await uow.CommitAsync(ct).ConfigureAwait(false);

            logger.LogInformation(
                "{UserId} kullanıcısı {SaleId} adisyonundaki {SaleItemId} kalemini {Quantity} adet ikram etti. Neden kodu: {ReasonCode}",
                session.UserId,
                saleId,
                saleItemId,
                item.Quantity,
                resolvedReason.Value.Code);

            // The sale id is returned as the result id, matching the value stored for replays.
            return Result.Success(new SaleAdjustmentResult(saleId, sale.Status));
        }
        catch (Exception ex) when (ex is System.Data.Common.DbException pg
            && pg.SqlState == "23505"
            && requestId.HasValue
            && IdempotencyConstraint.IsViolation(pg))
        {
            // The failed transaction is rolled back, and a new one is opened only to read the
            // winning record, then rolled back as well.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            await uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
            var winner = await idempotency!
                .TryGetAsync("sale.comp", requestId.Value, CancellationToken.None)
                .ConfigureAwait(false);
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            if (winner is null)
            {
                return Result.Failure<SaleAdjustmentResult>(
                    Error.Unexpected("İşlem tekrarı doğrulanamadı."));
            }

            // The status is reported as Open rather than being read from the sale again.
            return winner.PayloadHash == payloadHash
                ? Result.Success(new SaleAdjustmentResult(winner.ResultId, SaleStatus.Open))
                : Result.Failure<SaleAdjustmentResult>(
                    Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
        }
        catch (Exception ex)
        {
            // Any other exception is logged, rolled back through FailAsync and returned as a
            // generic retry message.
            logger.LogError(
                ex,
                "{SaleId} adisyonunda {SaleItemId} kalemi ikram yapılamadı.",
                saleId,
                saleItemId);
            return await FailAsync(Error.Unexpected("İkram kaydedilemedi. Lütfen yeniden deneyin."), ct);
        }
    }

    /// <summary>
    /// Shared exit for failures after BeginAsync: it rolls back and wraps the error. The replay
    /// paths roll back on their own.
    /// </summary>
    private async Task<Result<SaleAdjustmentResult>> FailAsync(Error error, CancellationToken ct)
    {
        await uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<SaleAdjustmentResult>(error);
    }
}
