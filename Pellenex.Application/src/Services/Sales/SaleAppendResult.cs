/*
 * Carries an immutable result of a sale append: a sale id, a kitchen ticket id, optional ticket
 * summaries and two flags. Equality is written by hand so that ticket lists are compared by
 * content.
 */
namespace Pellenex.Application.Services.Sales;

/// <summary>
/// The record's own equality includes PrintStatus, but SaleAppendResult comparison below does not
/// look at it.
/// </summary>
public sealed record KitchenTicketSummary(
    Guid Id, string Number, string Station, string StationName, int ItemCount, string? PrintStatus = null);

public sealed class SaleAppendResult : IEquatable<SaleAppendResult>
{
    public SaleAppendResult(Guid saleId, Guid kitchenTicketId, IReadOnlyList<KitchenTicketSummary>? kitchenTickets = null, bool appendedToExisting = false, bool held = false)
    { SaleId = saleId; KitchenTicketId = kitchenTicketId; KitchenTickets = kitchenTickets; AppendedToExisting = appendedToExisting; Held = held; }

    public bool Held { get; }
    public Guid SaleId { get; }
    public Guid KitchenTicketId { get; }
    public IReadOnlyList<KitchenTicketSummary>? KitchenTickets { get; }
    public bool AppendedToExisting { get; }

    /// <summary>
    /// A null ticket list counts as equal to an empty one. Tickets are compared in order on their
    /// first five fields, so differing PrintStatus values still compare equal.
    /// </summary>
    public bool Equals(SaleAppendResult? other) =>
        other is not null &&
        SaleId == other.SaleId &&
        KitchenTicketId == other.KitchenTicketId &&
        AppendedToExisting == other.AppendedToExisting &&
        Held == other.Held &&
        (KitchenTickets ?? Array.Empty<KitchenTicketSummary>()).Select(x => (x.Id, x.Number, x.Station, x.StationName, x.ItemCount))
            .SequenceEqual((other.KitchenTickets ?? Array.Empty<KitchenTicketSummary>()).Select(x => (x.Id, x.Number, x.Station, x.StationName, x.ItemCount)));

    public override bool Equals(object? obj) => Equals(obj as SaleAppendResult);
    /// <summary>
    /// Hashes only the two ids. Equal results always share these, so hashing stays consistent with
    /// Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(SaleId, KitchenTicketId);
}
