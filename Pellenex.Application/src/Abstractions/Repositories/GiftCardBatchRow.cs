/*
 * Flat, mutable row for one gift-card batch: its identity, optional fixed amount and expiry,
 * status text, per-status card counts and a balance, with no logic of its own.
 */
namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Aj­ndÊkkÓrtya lap a Csomagok fülön.</summary>
public sealed class GiftCardBatchRow
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public int CardCount { get; set; }
    /// <summary>
    /// Nullable, so a batch may have no fixed amount and readers must handle null.
    /// </summary>
    public decimal? FixedAmount { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string Status { get; set; } = "";
    public int PrintedCount { get; set; }
    public int ActiveCount { get; set; }
    public int BlockedCount { get; set; }
    public int CancelledCount { get; set; }
    public int SpentCount { get; set; }
    public decimal Balance { get; set; }
}
