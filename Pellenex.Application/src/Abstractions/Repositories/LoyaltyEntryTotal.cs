namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Sadakat girişlerinin EntryType bazlı toplamı.
/// </summary>
public sealed record LoyaltyEntryTotal(
    string EntryType,
    long Points,
    decimal Amount,
    int Count);
