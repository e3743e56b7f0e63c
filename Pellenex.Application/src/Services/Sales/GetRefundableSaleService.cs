/*
 * Loads a sale by number and, when it is paid or partly refunded, builds the refund view: each
 * item with the quantity still refundable, plus the sale's payments by method and amount. All
 * reads run inside one ReadCommitted unit of work, which is rolled back on every path, so nothing
 * is committed.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Sales;

public sealed class GetRefundableSaleService
{
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly IRefundItemRepository _refundItems;
    private readonly IPaymentRepository _payments;

    public GetRefundableSaleService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ISaleItemRepository items,
        IRefundItemRepository refundItems,
        IPaymentRepository payments)
    {
        _uow = uow;
        _sales = sales;
        _items = items;
        _refundItems = refundItems;
        _payments = payments;
    }

    /// <summary>
    /// An unknown number yields NotFound and any other status a validation failure; both exits pass
    /// through the finally block, which ends the transaction.
    /// </summary>
    public async Task<Result<RefundableSaleResponse>> ExecuteAsync(string number, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var sale = await _sales.GetByNumberAsync(number, ct).ConfigureAwait(false);
            if (sale is null)
            {
                return Result.Failure<RefundableSaleResponse>(Error.NotFound("Satış"));
            }

            if (sale.Status is not SaleStatus.Paid and not SaleStatus.PartiallyRefunded)
            {
                return Result.Failure<RefundableSaleResponse>(Error.Validation("Bu satış iadeye uygun değil"));
            }

            // Queries are awaited one at a time within the same unit of work.
            var itemsTask = _items.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
            var items = await itemsTask;

            var refundedTask = _refundItems.SumRefundedQuantityBySaleAsync(sale.Id, ct).ConfigureAwait(false);
            var refunded = await refundedTask;

            var itemDtos = items
                .Select(item =>
                {
                    // Items with no refund entry get 0. Remaining is clamped at zero: a quantity
                    // of 3 with 1 refunded leaves 2, and with 4 refunded leaves 0, not -1.
                    var alreadyRefunded = refunded.GetValueOrDefault(item.Id);
                    return new RefundableSaleItemDto(
                        item.Id,
                        item.ProductNameSnapshot,
                        item.UnitPrice,
                        item.Quantity,
                        Math.Max(0m, item.Quantity - alreadyRefunded),
                        item.LineTotal);
                })
                .ToList();

            var paymentsTask = _payments.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
            var paymentsList = await paymentsTask;
            // Each payment keeps only its method and amount; foreign-currency fields are dropped.
            var paymentDtos = paymentsList
                .Select(p => new RefundableSalePaymentDto(p.Method, p.Amount))
                .ToList();

            // The reported date is ClosedAtUtc, falling back to OpenedAtUtc when that is null.
            return Result.Success(new RefundableSaleResponse(
                sale.Id,
                sale.Number,
                sale.Status,
                sale.GrandTotal,
                sale.ClosedAtUtc ?? sale.OpenedAtUtc,
                itemDtos,
                paymentDtos));
        }
        finally
        {
            // Rolling back on success too is harmless because the transaction held only reads.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
