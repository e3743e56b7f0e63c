/*
 * Moves an open sale to another table inside one ReadCommitted unit of work. It locks the sale,
 * runs a chain of guards, then updates the sale's table, the table visit, the service charge and
 * the table on each kitchen ticket before committing. Every guard failure rolls back before
 * returning. When a request id is given, the id and a hash of the inputs are recorded in the same
 * transaction. A retry with the same inputs returns success, and the same id with different inputs
 * returns a conflict. A unique-key race on that record is settled by reading the stored entry in a
 * fresh transaction.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Fiscal;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Application.Services.Tables;
using Microsoft.Extensions.Logging;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Pellenex.Domain.Common;

namespace Pellenex.Application.Services.Sales
{
    /// <summary>
    /// Adisyonu (Sale) bir masadan diğerine taşır. Mutfak bilet FK'sini de günceller.
    /// </summary>
    public sealed class MoveSaleToTableService
    {
        private readonly IUnitOfWork _uow;
        private readonly ISaleRepository _sales;
        private readonly ITableRepository _tables;
        private readonly IKitchenTicketRepository _kitchen;
        private readonly IClock _clock;
        private readonly ILogger<MoveSaleToTableService> _logger;
        /// <summary>
        /// These optional collaborators are null when not supplied. The fiscal and bill-group
        /// guards receive them as they are, and the visit and session steps check for null before
        /// using them.
        /// </summary>
        private readonly IFiscalTransactionRepository? _fiscalTransactions;
        private readonly IIdempotencyStore? _idempotency;
        private readonly ITableVisitRepository? _visits;
        private readonly IPosSession? _session;
        private readonly Pellenex.Application.Abstractions.Repositories.IBillGroupRepository? _billGroups;
        private readonly Pellenex.Application.Services.Sales.ServiceChargeSync _serviceCharges;

        /// <summary>
        /// Returned when the target table belongs to an active visit without being its primary
        /// table.
        /// </summary>
        public const string GroupedTargetMessage = "Hedef masa bir masa grubunda; önce gruptan çıkarın veya grubun adisyonuyla birleştirin.";

        public MoveSaleToTableService(
            IUnitOfWork uow, ISaleRepository sales, ITableRepository tables,
            IKitchenTicketRepository kitchen, IClock clock, ILogger<MoveSaleToTableService> logger,
            IIdempotencyStore? idempotency = null,
            ITableVisitRepository? visits = null, IPosSession? session = null,
            Pellenex.Application.Abstractions.Repositories.IBillGroupRepository? billGroups = null,
            IFiscalTransactionRepository? fiscalTransactions = null,
            Pellenex.Application.Services.Sales.ServiceChargeSync? serviceCharges = null)
        {
            // Stored as given. When no sync is supplied, the service-charge step in ExecuteAsync
            // is skipped by its null check.
            _serviceCharges = serviceCharges!;
            _uow = uow;
            _sales = sales;
            _tables = tables;
            _kitchen = kitchen;
            _clock = clock;
            _logger = logger;
            _idempotency = idempotency;
            _visits = visits;
            _session = session;
            _billGroups = billGroups;
            _fiscalTransactions = fiscalTransactions;
        }

        /// <summary>
        /// Returns Success or a Failure of kind Validation, NotFound, Conflict or Unexpected.
        /// Exceptions inside the transaction are turned into results by the two catch blocks.
        /// </summary>
        public async Task<Result<Unit>> ExecuteAsync(
            Guid saleId, Guid targetTableId, CancellationToken ct = default,
            Guid? requestId = null)
        {
            // A null id means the call is not idempotent and nothing is recorded. An explicit
            // empty id is rejected.
            if (requestId == Guid.Empty)
                return Result.Failure<Unit>(Error.Validation("İşlem kimliği boş olamaz."));
            // A request id needs the store, because both the replay lookup and RecordAsync use it.
            if (requestId is not null && _idempotency is null)
                return Result.Failure<Unit>(Error.Unexpected("İdempotency deposu hazır değil."));
            // The hash covers only the sale and target table ids. For example, retrying with the
            // same id, sale and table counts as a replay, while the same id with another table is
            // a conflict.
            var payloadHash = requestId is not null
                ? Idempotency.IdempotencyHasher.Compute(new { saleId, targetTableId })
                : null;

            await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
            try
            {
                // The sale is read before the replay lookup, so a missing sale reports NotFound
                // even on a replayed id.
                var sale = await _sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
                if (sale is null) { await _uow.RollbackAsync(ct).ConfigureAwait(false); return Result.Failure<Unit>(Error.NotFound($"Sale {saleId}")); }
                if (requestId is { } requestIdValue)
                {
                    var replay = await _idempotency!.TryGetAsync("sale.move", requestIdValue, ct).ConfigureAwait(false);
                    if (replay is not null)
                    {
                        // The replay wrote nothing, so the transaction is rolled back. The stored
                        // hash then decides between success and conflict.
                        await _uow.RollbackAsync(ct).ConfigureAwait(false);
                        return replay.PayloadHash == payloadHash
                            ? Result.Success(Unit.Value)
                            : Result.Failure<Unit>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                    }
                }
                if (sale.Status != SaleStatus.Open)
                { await _uow.RollbackAsync(ct).ConfigureAwait(false); return Result.Failure<Unit>(Error.Conflict("Yalnız açık adisyon taşınabilir")); }

                // The guard returns an error when it blocks the move and null otherwise, and any
                // error aborts the move. The bill-group guard below follows the same pattern.
                var fiscalActive = await FiscalSaleGuard.EnsureNoActiveAsync(_fiscalTransactions, sale.Id, ct).ConfigureAwait(false);
                if (fiscalActive is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<Unit>(fiscalActive);
                }

                var groupLock = await Pellenex.Application.Services.Sales.BillGroups.BillGroupGuard.EnsureNoPaidGroupAsync(_billGroups, sale.Id, ct).ConfigureAwait(false);
                if (groupLock is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<Unit>(groupLock);
                }

                // This check comes after the status, fiscal and group checks, so a closed sale
                // reports its status rather than "already at this table".
                if (sale.TableId == targetTableId)
                { await _uow.RollbackAsync(ct).ConfigureAwait(false); return Result.Failure<Unit>(Error.Validation("Adisyon zaten bu masada")); }

                var target = await _tables.GetByIdAsync(targetTableId, ct).ConfigureAwait(false);
                // A missing table and an inactive table produce the same validation error.
                if (target is null || !target.IsActive)
                { await _uow.RollbackAsync(ct).ConfigureAwait(false); return Result.Failure<Unit>(Error.Validation("Hedef masa bulunamadı veya pasif")); }

                if (target.BranchId != sale.BranchId)
                { await _uow.RollbackAsync(ct).ConfigureAwait(false); return Result.Failure<Unit>(Error.Conflict("Hedef masa adisyonun şubesine ait değil")); }

                // Any open sale already on the target blocks the move, since a table holds at most
                // one open sale here.
                var occupied = await _sales.FindOpenByTableAsync(targetTableId, ct).ConfigureAwait(false);
                if (occupied is not null)
                { await _uow.RollbackAsync(ct).ConfigureAwait(false); return Result.Failure<Unit>(Error.Validation("Hedef masa dolu")); }

                // Mevcut bir visit'in target'ı ise ve primary değilse → reject (bkz: GroupedTargetMessage).
                if (_visits is not null)
                {
                    var existing = await _visits.FindActiveMembershipAsync(targetTableId, ct).ConfigureAwait(false);
                    // A table with no active membership, or one that is the primary table of its
                    // visit, is accepted.
                    if (existing is not null && !existing.IsPrimary)
                    {
                        await _uow.RollbackAsync(ct).ConfigureAwait(false);
                        return Result.Failure<Unit>(Error.Conflict(GroupedTargetMessage));
                    }
                }

                sale.TableId = targetTableId;
                await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);
                // The visit is moved after TableId is set. It receives the acting user when a
                // session exists and the clock's current UTC time.
                await TableVisitLifecycle.MoveWithSaleAsync(_visits, sale, targetTableId, _session?.UserId, _clock.UtcNow, ct).ConfigureAwait(false);

                if (_serviceCharges is not null)
                {
                    // This runs after the table change so it sees the new table. Its error rolls
                    // back the whole move, including the table update, and on success the sale is
                    // saved again to keep any changes it made.
                    var chargeError = await _serviceCharges.EnsureAsync(sale, ct).ConfigureAwait(false);
                    if (chargeError is not null)
                    {
                        await _uow.RollbackAsync(ct).ConfigureAwait(false);
                        return Result.Failure<Unit>(chargeError);
                    }
                    await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);
                }
                // Each kitchen ticket of the sale is pointed at the new table so tickets and sale
                // stay in step.
                var tickets = await _kitchen.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
                foreach (var t in tickets)
                {
                    t.TableId = targetTableId;
                    await _kitchen.UpdateAsync(t, ct).ConfigureAwait(false);
                }

                // Recording happens before the commit, so the move and its idempotency record
                // persist together or not at all.
                if (requestId is { } recordedRequestId)
                    await _idempotency!.RecordAsync(
                        "sale.move", recordedRequestId, payloadHash!, sale.Id, ct).ConfigureAwait(false);
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                return Result.Success(Unit.Value);
            }
            catch (Exception ex) when (
                ex is System.Data.Common.DbException { SqlState: "23505" } dbEx
                && requestId is not null
                && IdempotencyConstraint.IsViolation(dbEx))
            {
                // Reached only with a request id, when the insert hit a unique violation on the
                // idempotency constraint, meaning a request with the same id was recorded first.
                // The failed transaction is discarded and a fresh one is opened just to read the
                // stored entry. CancellationToken.None lets this cleanup finish even if ct was
                // cancelled.
                await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                await _uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
                var replay = await _idempotency!.TryGetAsync("sale.move", requestId.Value, CancellationToken.None).ConfigureAwait(false);
                await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                // No entry visible after the violation means the outcome cannot be confirmed, so
                // an Unexpected error is returned.
                if (replay is null)
                    return Result.Failure<Unit>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
                return replay.PayloadHash == payloadHash
                    ? Result.Success(Unit.Value)
                    : Result.Failure<Unit>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
            }
            catch (Exception ex)
            {
                // Any other exception is logged with both ids, rolled back and reported as a
                // generic error, so no exception detail reaches the caller.
                _logger.LogError(ex, "MoveSaleToTable hata: {SaleId} -> {TargetTableId}", saleId, targetTableId);
                await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                return Result.Failure<Unit>(Error.UnexpectedGeneric());
            }
        }
    }
}
