/*
 * Declares moves of a sale line to another sale or a kitchen line to another ticket, and splitting
 * part of a kitchen line off.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن انتقال ردیف فروش و جابه‌جایی و تقسیم ردیف آشپزخانه</summary>
public interface ISaleItemTransferRepository
{
    /// <summary>
    /// The caller chooses the line number in the target, and the acting user id is optional.
    /// </summary>
    Task MoveSaleItemAsync(Guid saleItemId, Guid targetSaleId, int lineNumber, Guid? actorUserId, CancellationToken ct = default);
    Task MoveKitchenItemAsync(Guid kitchenItemId, Guid targetTicketId, int lineNumber, Guid? actorUserId, Guid? newSaleItemId = null, CancellationToken ct = default);
    /// <summary>
    /// A split needs both a target ticket and a target sale item, takes a decimal quantity and
    /// returns a Guid.
    /// </summary>
    Task<Guid> SplitKitchenItemAsync(Guid kitchenItemId, decimal quantity, Guid targetTicketId, Guid targetSaleItemId, int lineNumber, Guid? actorUserId, CancellationToken ct = default);
}
