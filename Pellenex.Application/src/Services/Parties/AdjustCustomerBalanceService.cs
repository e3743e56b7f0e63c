/*
 * Sets a customer's balance to an exact new value and records the change as an adjustment row
 * whose id is the caller's request id. The caller passes the balance it last saw, and any mismatch
 * is rejected as a conflict, so concurrent edits are not silently overwritten. Replaying a request
 * id with identical data returns the earlier adjustment id without writing anything, while reusing
 * it with different data is a conflict. After BeginAsync, each exit commits or rolls back, and
 * unexpected exceptions are logged and returned as a generic failure.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Parties;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Parties;

/// <summary>Denetimli müşteri bakiyesi düzeltmesi; satırı kilitler ve işlem kimliğiyle yeniden denemeyi korur.</summary>
public sealed class AdjustCustomerBalanceService(
    IUnitOfWork uow,
    ICustomerRepository customers,
    ICustomerBalanceAdjustmentRepository adjustments,
    IPosSession session,
    ILogger<AdjustCustomerBalanceService> logger)
{
    public async Task<Result<Guid>> ExecuteAsync(Guid customerId, Guid requestId, decimal expectedBalance, decimal newBalance, string? reason, CancellationToken ct = default)
    {
        // Trimming first makes a whitespace-only reason fail as empty, and the trimmed text is
        // what gets stored and compared on replay.
        reason = reason?.Trim();
        if (requestId == Guid.Empty || string.IsNullOrEmpty(reason) || reason.Length > 500)
        {
            return Result.Failure<Guid>(Error.Validation("İşlem kimliği ve en fazla 500 karakterlik düzeltme nedeni zorunlu."));
        }

        // Amounts with more than two decimals are rejected: 12.345 rounds to 12.35, which differs,
        // while 12.30 passes.
        if (Math.Abs(newBalance) > 9999999999999.99m || decimal.Round(newBalance, 2) != newBalance)
        {
            return Result.Failure<Guid>(Error.Validation("Yeni bakiye en fazla iki ondalık basamak içermeli ve geçerli tutar aralığında olmalı."));
        }

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The customer is loaded before the request-id lookup, so a missing customer fails as
            // NotFound even for a replayed request.
            var customer = await customers.GetForUpdateAsync(customerId, ct).ConfigureAwait(false);
            if (customer is null)
            {
                return await FailAndRollback(Error.NotFound("Müşteri"), ct);
            }

            // The request id doubles as the adjustment's primary key, so looking it up detects a
            // retry of an already saved call.
            var previousRequest = await adjustments.GetByIdAsync(requestId, ct).ConfigureAwait(false);
            if (previousRequest is not null)
            {
                // The stored PreviousBalance equals the expectedBalance of the first successful
                // call, so a true retry matches on all four fields.
                if (previousRequest.CustomerId != customerId ||
                    previousRequest.PreviousBalance != expectedBalance ||
                    previousRequest.NewBalance != newBalance ||
                    previousRequest.Reason != reason)
                {
                    return await FailAndRollback(Error.Conflict("Bu işlem kimliği başka bir düzeltmede kullanılmış."), ct);
                }
                // Nothing was written on this path, so the transaction is rolled back and the
                // stored id is returned as success.
                await uow.RollbackAsync(ct).ConfigureAwait(false);

                return Result.Success(previousRequest.Id);
            }

            // If the caller expected 150.00 but the row holds 120.00, the call is rejected and the
            // caller must refresh before retrying.
            if (customer.Balance != expectedBalance)
            {
                return await FailAndRollback(Error.Conflict("Müşteri bakiyesi değişti. Ekstreyi yenileyip tekrar deneyin."), ct);
            }

            if (customer.Balance == newBalance)
            {
                return await FailAndRollback(Error.Validation("Yeni bakiye mevcut bakiyeden farklı olmalı."), ct);
            }

            // Amount is the signed difference: moving from 120.00 to 95.50 records -24.50.
            var adjustment = new CustomerBalanceAdjustment
            {
                Id = requestId,
                CustomerId = customerId,
                PreviousBalance = customer.Balance,
                NewBalance = newBalance,
                Amount = newBalance - customer.Balance,
                Reason = reason,
                CreatedBy = session.UserId ?? Guid.Empty
            };
            // The adjustment insert and the balance update share one transaction, so the commit
            // makes both visible together or neither.
            await adjustments.InsertAsync(adjustment, ct).ConfigureAwait(false);

            customer.Balance = newBalance;
            customer.UpdatedBy = session.UserId;
            await customers.UpdateAsync(customer, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);

            return Result.Success(adjustment.Id);
        }
        catch (Exception ex)
        {
            // CancellationToken.None lets the rollback still run when the failure came from a
            // cancelled ct.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            logger.LogError(ex, "Müşteri bakiyesi düzeltilemedi: {CustomerId}", customerId);
            return Result.Failure<Guid>(Error.Unexpected("Bakiye düzeltmesi kaydedilemedi."));
        }
    }

    /// <summary>
    /// Used only for failures after BeginAsync, so the open transaction is always ended before
    /// returning.
    /// </summary>
    private async Task<Result<Guid>> FailAndRollback(Error error, CancellationToken ct)
    {
        await uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<Guid>(error);
    }
}
