/*
 * Builds an unsaved open restaurant sale for a branch, a warehouse and an optional table, numbered
 * by the generator and marked as needing the kitchen, then attaches the current shift when one is
 * found.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Cash;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Services.Sales;

/// <summary>Masa merkezli bir <see cref="Sale"/> kabuğu kurar; açık vardiya varsa satışa bağlanır.</summary>
internal static class RestaurantSaleFactory
{
    public static async Task<Sale> CreateAsync(
        ISaleNumberGenerator numbers,
        ICashSessionRepository cashSessions,
        IPosSession session,
        IClock clock,
        Guid branchId,
        Guid warehouseId,
        Guid? tableId,
        string? note,
        string serviceType,
        CancellationToken ct)
    {
        // session.UserId must be set, because reading .Value on a null UserId throws
        // InvalidOperationException. The currency is fixed to TRY.
        var sale = new Sale
        {
            Number = numbers.Next(),
            Status = SaleStatus.Open,
            OpenedAtUtc = clock.UtcNow,
            CashierId = session.UserId!.Value,
            WarehouseId = warehouseId,
            BranchId = branchId,
            TableId = tableId,
            RequiresKitchen = true,
            Currency = "TRY",
            Note = note,
            ServiceType = serviceType
        };
        // A missing shift is not an error here; the sale is returned with a null CashSessionId.
        var shift = await CurrentShift.FindAsync(cashSessions, terminals: null, session, false, ct).ConfigureAwait(false);
        sale.CashSessionId = shift?.Id;
        return sale;
    }
}
