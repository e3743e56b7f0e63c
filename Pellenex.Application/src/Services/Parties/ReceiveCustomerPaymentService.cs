/*
 * Records a customer's credit payment inside one read-committed transaction. ExecuteAsync
 * validates the request ID, the amount and the method (Cash by default, otherwise Card). It then
 * finds the current cash shift and loads the customer for update. When a request ID and an
 * idempotency store are both present, an earlier record under that key short-circuits with its
 * stored result. Otherwise it inserts a payment, adds a cash-in movement for Cash only, lowers the
 * customer balance, records the idempotency key and commits. A unique violation on the idempotency
 * constraint is settled by ResolveRaceAsync in a fresh transaction.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Cash;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Common;
using Pellenex.Domain.Parties;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Parties;

/// <summary>
/// Veresiye (cari) tahsilatı: müşteri bakiyesi düşer, ödeme kaydı yazılır.
/// Nakit tahsilat açık vardiyaya gider. Borç pozitif tutulur; tahsilat
/// bakiyeden pozitif tutar olarak düşülür.
/// </summary>
public sealed class ReceiveCustomerPaymentService
{
    private readonly IUnitOfWork _uow;
    private readonly ICustomerRepository _customers;
    private readonly ICustomerPaymentRepository _payments;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<ReceiveCustomerPaymentService> _logger;
    private readonly ICashSessionRepository _cashSessions;
    private readonly ITerminalRepository _terminals;
    private readonly ICashMovementRepository _cashMovements;
    private readonly IIdempotencyStore? _idempotency;

    public ReceiveCustomerPaymentService(
        IUnitOfWork uow,
        ICustomerRepository customers,
        ICustomerPaymentRepository payments,
        IPosSession session,
        IClock clock,
        ILogger<ReceiveCustomerPaymentService> logger,
        ICashSessionRepository cashSessions,
        ITerminalRepository terminals,
        ICashMovementRepository cashMovements,
        IIdempotencyStore? idempotency = null)
    {
        _uow = uow;
        _customers = customers;
        _payments = payments;
        _session = session;
        _clock = clock;
        _logger = logger;
        _cashSessions = cashSessions;
        _terminals = terminals;
        _cashMovements = cashMovements;
        _idempotency = idempotency;
    }

    public async Task<Result<Guid>> ExecuteAsync(
        Guid customerId,
        decimal amount,
        string? note,
        CancellationToken ct = default,
        Guid? requestId = null,
        string? method = null)
    {
        // A null requestId skips idempotency entirely, but an explicit Guid.Empty is rejected.
        if (requestId == Guid.Empty)
        {
            return Result.Failure<Guid>(Shared.Errors.Error.Validation("İşlem kimliği boş olamaz."));
        }

        if (!Services.Sales.SaleMoney.TryNormalizeAmount(amount, out amount))
        {
            return Result.Failure<Guid>(Shared.Errors.Error.Validation("Tutar en fazla iki ondalık basamak içerebilir."));
        }

        // This check runs on the normalized amount, so zero and negative values are refused.
        if (amount <= 0)
        {
            return Result.Failure<Guid>(Shared.Errors.Error.Validation("Tahsilat tutarı sıfırdan büyük olmalı"));
        }

        // Cari tahsilat yöntemleri: Nakit (Cash) kasadaki açık vardiyaya gider; Kart (Card) yalnızca
        // ödeme kaydı olarak tutulur, nakit hareketi yazılmaz.
        string normalizedMethod = string.IsNullOrWhiteSpace(method) ? "Cash" : method.Trim();
        // A blank method defaults to "Cash". The comparison is exact, so "cash" or "CARD" is
        // rejected.
        if (normalizedMethod is not ("Cash" or "Card"))
        {
            return Result.Failure<Guid>(Error.Validation("Tahsilat yöntemi Nakit (Cash) ya da Kart (Card) olmalı."));
        }

        // The hash covers the customer, the normalized amount, the raw note and the normalized
        // method. It is non-null exactly when requestId and the store are both present, which the
        // later ! uses rely on.
        string? payloadHash = requestId.HasValue && _idempotency is not null
            ? Services.Idempotency.IdempotencyHasher.Compute(new { customerId, amount, note, method = normalizedMethod })
            : null;

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The shift is looked up for Card as well; only Cash requires one to be open.
            CashSession? shift = await CurrentShift
                .FindAsync(_cashSessions, _terminals, _session, true, ct)
                .ConfigureAwait(false);
            Customer? customer = await _customers.GetForUpdateAsync(customerId, ct).ConfigureAwait(false);

            // The replay check comes before the customer and shift checks, so a repeated request
            // returns its recorded outcome even if those conditions have since changed.
            if (requestId is { } key && _idempotency is not null)
            {
                IdempotencyRecord? replay =
                    await _idempotency.TryGetAsync("customer.payment", key, ct).ConfigureAwait(false);
                if (replay is not null)
                {
                    // A replay writes nothing, so the transaction is rolled back before returning
                    // either the stored payment ID or a conflict.
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return replay.PayloadHash == payloadHash
                        ? Result.Success(replay.ResultId)
                        : Result.Failure<Guid>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                }
            }

            if (customer is null)
            {
                return await FailAsync<Guid>(Error.NotFound("Müşteri"), ct).ConfigureAwait(false);
            }

            // Card payments are allowed without a shift.
            if (normalizedMethod == "Cash" && shift is null)
            {
                return await FailAsync<Guid>(Error.Validation("Nakit tahsilat için kasada açık vardiya olmalı."), ct).ConfigureAwait(false);
            }

            var now = _clock.UtcNow;
            // A card payment still stores the open shift's ID when there is one. A missing user is
            // recorded as Guid.Empty.
            var payment = new CustomerPayment
            {
                Id = Guid.NewGuid(),
                CustomerId = customerId,
                Amount = amount,
                Source = CustomerPaymentSource.Manual,
                Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
                PaidAtUtc = now,
                CreatedBy = _session.UserId ?? Guid.Empty,
                Method = normalizedMethod,
                CashSessionId = shift?.Id,
            };
            await _payments.InsertAsync(payment, ct).ConfigureAwait(false);
            // Card payments write no cash movement, so they never change the shift's cash.
            if (normalizedMethod == "Cash")
            {
                // Cash is booked as an In movement in the shift currency, tagged
                // CustomerCollection.
                await _cashMovements.InsertAsync(new CashMovement
                {
                    CashSessionId = shift!.Id,
                    BranchId = shift.BranchId,
                    Type = CashMovementType.In,
                    Amount = amount,
                    Currency = shift.Currency,
                    OccurredAtUtc = now,
                    Reason = "Veresiye tahsilatı: " + customer.Name,
                    Category = "CustomerCollection",
                    CreatedBy = _session.UserId,
                }, ct).ConfigureAwait(false);
            }

            // The balance holds debt as a positive number, so a payment of 120 against a balance
            // of 500 leaves 380.
            customer.Balance -= amount;
            await _customers.UpdateAsync(customer, ct).ConfigureAwait(false);

            if (requestId is { } rid && _idempotency is not null)
            {
                // The key is recorded in the same transaction as the payment, so both commit or
                // roll back together.
                await _idempotency.RecordAsync("customer.payment", rid, payloadHash!, payment.Id, ct).ConfigureAwait(false);
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Müşteri tahsilatı kaydedildi: {CustomerId}, {Amount}", customerId, amount);
            return Result.Success(payment.Id);
        }
        catch (System.Data.Common.DbException exception) when (exception.SqlState == "23505"
                                                               && requestId.HasValue && _idempotency is not null
                                                               && Services.Idempotency.IdempotencyConstraint.IsViolation(exception))
        {
            // SQLSTATE 23505 is a unique violation. Here it means another request with the same
            // key committed its idempotency record first.
            return await ResolveRaceAsync(requestId.Value, payloadHash!, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any other failure rolls back with CancellationToken.None so that cancellation cannot
            // skip the rollback.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Müşteri tahsilatı kaydedilirken hata: {CustomerId}", customerId);
            return Result.Failure<Guid>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Rolls back the transaction that hit the violation and opens a new one to read the winner's
    /// committed record. It returns that record's ID when the payload hash matches and a conflict
    /// when it differs. If no record is found, it returns an unexpected error.
    /// </summary>
    private async Task<Result<Guid>> ResolveRaceAsync(Guid requestId, string payloadHash, CancellationToken ct)
    {
        await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
        try
        {
            IdempotencyRecord? replay = await _idempotency!
                .TryGetAsync("customer.payment", requestId, CancellationToken.None)
                .ConfigureAwait(false);
            // The lookup only reads, so the new transaction is rolled back before the result is
            // built.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return replay is not null && replay.PayloadHash == payloadHash
                ? Result.Success(replay.ResultId)
                : replay is not null
                    ? Result.Failure<Guid>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"))
                    : Result.Failure<Guid>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
        }
        catch
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Rolls back the open transaction and then wraps the given error as a failed result.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }
}
