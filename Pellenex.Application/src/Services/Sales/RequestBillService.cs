/*
 * Marks an open sale as having its bill requested, within one read-committed transaction. The sale
 * is loaded through LockForUpdateAsync, must be Open, and is then passed to the optional
 * ServiceChargeSync, which may change its totals. A repeat call writes nothing unless the service
 * charge changed the totals, and the first request time is kept either way.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

/// <summary>Garsonun masadan hesap istediği işaretini kaydeder.</summary>
public sealed class RequestBillService
{
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly IClock _clock;
    private readonly ILogger<RequestBillService> _logger;
    /// <summary>
    /// Optional; when it is null no service charge is applied, so the totals never change here.
    /// </summary>
    private readonly ServiceChargeSync? _serviceCharges;

    public RequestBillService(
        IUnitOfWork uow,
        ISaleRepository sales,
        IClock clock,
        ILogger<RequestBillService> logger,
        ServiceChargeSync? serviceCharges = null)
    {
        _serviceCharges = serviceCharges;
        _uow = uow;
        _sales = sales;
        _clock = clock;
        _logger = logger;
    }

    public async Task<Result> ExecuteAsync(Guid saleId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var sale = await _sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure(Error.NotFound($"Sale {saleId}"));
            }
            if (sale.Status != SaleStatus.Open)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure(Error.Conflict($"Hesap istek sadece açık satış için geçerli. Mevcut durum: {sale.Status}"));
            }

            // Snapshot of the three totals, so that a change made by EnsureAsync can be detected
            // by tuple comparison.
            var totalsBefore = (sale.SubTotal, sale.TaxTotal, sale.GrandTotal);
            if (_serviceCharges is not null && await _serviceCharges.EnsureAsync(sale, ct).ConfigureAwait(false) is { } chargeError)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure(chargeError);
            }
            var totalsChanged = (sale.SubTotal, sale.TaxTotal, sale.GrandTotal) != totalsBefore;

            // When the bill was already requested and the totals are unchanged there is nothing to
            // save, so the transaction is rolled back and the call still succeeds.
            if (sale.BillRequestedAtUtc is { } already && !totalsChanged)
            {
                _logger.LogInformation("Sale {SaleId} hesap zaten istenmiş ({At:O}); idempotent.", saleId, sale.BillRequestedAtUtc);
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Success();
            }

            // Keeps an earlier request time and stamps the current time only on the first request;
            // when only the totals changed, the sale is saved with its original time.
            var at = sale.BillRequestedAtUtc ?? (sale.BillRequestedAtUtc = _clock.UtcNow);
            await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success();
        }
        catch
        {
            // Rolls back on any exception and rethrows it unchanged to the caller.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }
}
