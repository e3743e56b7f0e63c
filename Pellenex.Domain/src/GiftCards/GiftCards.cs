using Pellenex.Domain.Common;

namespace Pellenex.Domain.GiftCards;

/// <summary>Gift card; Status is text (Printed, Active, Blocked, Cancelled), BranchId is set when it is first loaded. The repository sets TenantId and the timestamps on insert.</summary>
public sealed class GiftCard : EntityBase
{
    public Guid BatchId { get; set; }
    public string Number { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal Balance { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public Guid? BranchId { get; set; }
    public DateTime? ActivatedAtUtc { get; set; }
    public DateTime? CancelledAtUtc { get; set; }
    public string? CancelReason { get; set; }

    /// <summary>True when the card has an expiry at or before <paramref name="nowUtc"/>.</summary>
    public bool IsExpired(DateTime nowUtc) => ExpiresAtUtc is { } expires && expires <= nowUtc;
}

/// <summary>Printed batch of gift cards; new batches are Active, Design is JSON.</summary>
public sealed class GiftCardBatch : EntityBase
{
    public string Name { get; set; } = string.Empty;
    public int CardCount { get; set; }
    public decimal? FixedAmount { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public string? Design { get; set; }
    public string Status { get; set; } = "Active";
}

/// <summary>Gift card ledger row; EntryType is Load, Spend, Refund or Cancel, BalanceAfter is the running balance.</summary>
public sealed class GiftCardLedgerEntry : EntityBase
{
    public Guid CardId { get; set; }
    public string EntryType { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public decimal BalanceAfter { get; set; }
    public Guid? SaleId { get; set; }
    public Guid? PaymentId { get; set; }
    public Guid? RefundId { get; set; }
    public Guid? CashSessionId { get; set; }
    public Guid BranchId { get; set; }
    public string? LoadMethod { get; set; }
    public string? Reason { get; set; }
    public Guid? RequestId { get; set; }
}

/// <summary>GiftCardLedgerEntry.LoadMethod values: Cash or Card.</summary>
public static class GiftCardLoadMethods
{
    public static bool IsValid(string method) => method is "Cash" or "Card";
}
