/*
 * Plain report container of gift-card money totals (loaded by cash or card, spent, refunded,
 * cancelled, outstanding, expired) plus an active-card count, with no logic.
 */
namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Aj­ndÊkkÓrtya kimutatås (Jelentĺsek fül) â DTO.</summary>
public sealed class GiftCardReportRow
{
    public decimal LoadedCash { get; set; }
    public decimal LoadedCard { get; set; }
    public decimal Spent { get; set; }
    public decimal Refunded { get; set; }
    public decimal Cancelled { get; set; }
    public decimal OutstandingLiability { get; set; }
    public decimal ExpiredBalance { get; set; }
    public int ActiveCards { get; set; }
}
