/*
 * Immutable positional records shape a customer's loyalty data for reading: consent entries, point
 * ledger entries, and one view that combines both with a balance.
 */
namespace Pellenex.Application.Services.Loyalty;

public sealed record ConsentView(
    Guid Id,
    string Purpose,
    bool Granted,
    string TextVersion,
    string Source,
    Guid? RecordedBy,
    DateTime RecordedAtUtc);

/// <summary>
/// Points is a plain int, so nothing here limits its sign or range.
/// </summary>
public sealed record LedgerEntryView(
    Guid Id,
    string EntryType,
    int Points,
    decimal? Amount,
    Guid? SaleId,
    Guid? RefundId,
    Guid? CampaignId,
    string? Reason,
    DateTime CreatedAtUtc,
    Guid? CreatedBy);

/// <summary>
/// Balance is stored as given and is not computed from Ledger.
/// </summary>
public sealed record CustomerLoyaltyView(
    Guid CustomerId,
    string CustomerName,
    int Balance,
    bool LoyaltyConsent,
    IReadOnlyList<ConsentView> CurrentConsents,
    IReadOnlyList<ConsentView> ConsentHistory,
    IReadOnlyList<LedgerEntryView> Ledger);
