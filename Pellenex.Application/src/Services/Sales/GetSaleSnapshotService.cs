/*
 * Builds a read-only snapshot of one sale: the sale itself, its item lines with modifiers, its
 * kitchen tickets and a count of held lines. ExecuteAsync opens a read-committed unit of work,
 * reads through the repositories in turn, maps the rows into these records, and rolls the unit
 * back in finally, so no path commits anything.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Sales;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// One item line as shown to callers; Modifiers is an empty array rather than null when the item
/// has none.
/// </summary>
public sealed record SaleSnapshotLine(
    Guid Id,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineTotal,
    decimal TaxRate,
    decimal TaxAmount,
    string? Note,
    bool IsComplimentary,
    bool IsVoided,
    IReadOnlyList<SaleLineModifier>? Modifiers = null,
    decimal? BaseUnitPrice = null,
    short? SeatNo = null,
    string? PrepState = null,
    short? CourseNo = null,
    string? SystemKind = null);

/// <summary>
/// Status carries the ticket status enum's name as text.
/// </summary>
public sealed record SaleSnapshotKitchenTicket(Guid Id, string Number, string Station, string Status, short? CourseNo = null);

/// <summary>
/// HeldCount counts items that SaleItemPrepStates.IsHeld accepts, not modifiers or tickets.
/// </summary>
public sealed record SaleSnapshot(Sale Sale, IReadOnlyList<SaleSnapshotLine> Lines, IReadOnlyList<SaleSnapshotKitchenTicket> KitchenTickets, int HeldCount = 0);

public sealed class GetSaleSnapshotService
{
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly IKitchenTicketRepository _kitchen;
    /// <summary>
    /// Optional; when null, modifiers are never read and every line gets an empty modifier list.
    /// </summary>
    private readonly ISaleItemModifierRepository? _itemModifiers;

    public GetSaleSnapshotService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ISaleItemRepository items,
        IKitchenTicketRepository kitchen,
        ISaleItemModifierRepository? itemModifiers = null)
        => (_uow, _sales, _items, _kitchen, _itemModifiers) = (uow, sales, items, kitchen, itemModifiers);

    public async Task<Result<SaleSnapshot>> ExecuteAsync(Guid saleId, CancellationToken ct = default)
    {
        // The transaction must be open before any repository read, because finally rolls it back
        // on every exit.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            Sale? sale = await _sales.GetByIdAsync(saleId, ct).ConfigureAwait(false);
            // The early return still passes through finally, so the unit of work is rolled back
            // here too.
            if (sale is null) return Result.Failure<SaleSnapshot>(Error.NotFound("Adisyon bulunamadı."));

            var saleItems = await _items.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
            // Perf-2 — modifier'ı olmayan adisyonda tespit okuması tamamen atlanır.
            var modifiers = _itemModifiers == null || saleItems.All(i => i.ModifierSignature == null)
                ? new Dictionary<Guid, IReadOnlyList<SaleLineModifier>>()
                : SaleLineModifier.BySaleItem(await _itemModifiers.ListBySaleAsync(saleId, ct).ConfigureAwait(false));
            // IsVoided is always false, a null PrepState becomes "Sent", and SystemKind comes from
            // the product id.
            var lines = saleItems
                .Select(i => new SaleSnapshotLine(
                    i.Id,
                    i.ProductNameSnapshot,
                    i.Quantity,
                    i.UnitPrice,
                    i.LineTotal,
                    i.TaxRate,
                    i.TaxAmount,
                    i.Note,
                    i.IsComplimentary,
                    false,
                    modifiers.TryGetValue(i.Id, out var mods) ? mods : Array.Empty<SaleLineModifier>(),
                    i.BaseUnitPrice,
                    i.SeatNo,
                    i.PrepState ?? "Sent",
                    i.CourseNo,
                    // TEK-1 — sistem kalemlerinin türü (Pellenex.Shared.SystemProducts).
                    Pellenex.Shared.SystemProducts.KindOf(i.ProductId)))
                .ToList();
            // Tickets keep the repository's order and are not filtered by course or station.
            var tickets = (await _kitchen.ListBySaleAsync(saleId, ct).ConfigureAwait(false))
                .Select(t => new SaleSnapshotKitchenTicket(t.Id, t.Number, t.Station, t.Status.ToString(), t.CourseNo))
                .ToList();

            // Held count: the sale banner surfaces held lines aggregated.
            var held = saleItems.Count(SaleItemPrepStates.IsHeld);

            return Result.Success(new SaleSnapshot(sale, lines, tickets, held));
        }
        finally
        {
            // Rollback also runs on success and on exceptions, since this service only reads.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
