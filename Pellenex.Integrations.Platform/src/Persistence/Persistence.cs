/*
 * Plain row classes for stored platform data, holding only settable properties with defaults and
 * no behaviour. ExternalOrderRow holds one received order through its whole lifecycle.
 * ExternalCommandRow points back to an order through OrderId and OrderToken. The mapping and
 * availability rows link a local ProductId to a platform RemoteCode. AcceptedOrderSaleRow pairs
 * order fields with the fields of its sale.
 */
namespace Pellenex.Integrations.Platform.Persistence;

/// <summary>
/// Status defaults to capitalised "Pending", while PaymentStatus here and Status on the command and
/// availability rows default to lowercase "pending", so any string comparison has to match each
/// field's own casing.
/// </summary>
public sealed class ExternalOrderRow
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public string Platform { get; set; } = "yemeksepeti";
    public string? PlatformCode { get; set; }
    public string? ShortCode { get; set; }
    public string? RemoteOrderId { get; set; }
    public string Token { get; set; } = "";
    public string OrderType { get; set; } = "";
    public bool IsTest { get; set; }
    public bool IsPreorder { get; set; }
    public string PaymentStatus { get; set; } = "pending";
    public string? PaymentType { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhoneMasked { get; set; }
    public string? Comment { get; set; }
    public decimal PlatformTotal { get; set; }
    public decimal? SaleTotal { get; set; }
    public bool PriceMismatch { get; set; }
    public DateTime? ExpiryUtc { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
    public long? EventSeq { get; set; }

    // Kabul sonrası dolar
    public Guid? SaleId { get; set; }
    public string Status { get; set; } = "Pending";
    public DateTime? AcceptingSinceUtc { get; set; }
    public DateTime? AcceptedAtUtc { get; set; }
    public Guid? AcceptedBy { get; set; }
    public string? RejectReason { get; set; }
    public string? RejectMessage { get; set; }
    public DateTime? RejectedAtUtc { get; set; }

    public string? PlatformStatus { get; set; }
    public DateTime? PlatformCancelledAtUtc { get; set; }

    public bool CancelApplied { get; set; }
    public string? CancelWarning { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public DateTime? RawPurgedAtUtc { get; set; }

    public bool CollectionPending { get; set; }

    /// <summary>
    /// ItemsJson defaults to "[]" and PriceJson to "{}", so a row that was never filled still holds
    /// parseable JSON text: an empty array and an empty object.
    /// </summary>
    public string ItemsJson { get; set; } = "[]";
    public string PriceJson { get; set; } = "{}";
    public string RawBody { get; set; } = "";
    public string? FailureMessage { get; set; }
    public string? SourceApp { get; set; }
}

/// <summary>
/// Attempts, NextAttemptAtUtc and LastError hold retry state. PostedAtUtc and FinishedAtUtc stay
/// null until something sets them.
/// </summary>
public sealed class ExternalCommandRow
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public Guid OrderId { get; set; }
    public string Kind { get; set; } = "";
    public string RequestJson { get; set; } = "{}";
    public string Status { get; set; } = "pending";
    public int Attempts { get; set; }
    public string OrderToken { get; set; } = "";
    public DateTime? NextAttemptAtUtc { get; set; }
    public string? LastError { get; set; }
    public DateTime? PostedAtUtc { get; set; }
    public DateTime? FinishedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>
/// Has no BranchId, so one mapping per Platform and ProductId applies to every branch.
/// </summary>
public sealed class ExternalMappingRow
{
    public Guid Id { get; set; }
    public string Platform { get; set; } = "yemeksepeti";
    public Guid ProductId { get; set; }
    public string? ProductName { get; set; }
    public string RemoteCode { get; set; } = "";
}

/// <summary>
/// Unlike the mapping row, this row is per branch. Available defaults to true, and the row carries
/// its own attempt and error fields for syncing.
/// </summary>
public sealed class ExternalAvailabilityRow
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public string Platform { get; set; } = "yemeksepeti";
    public Guid ProductId { get; set; }
    public string? ProductName { get; set; }
    public string RemoteCode { get; set; } = "";
    public bool Available { get; set; } = true;
    public string Status { get; set; } = "pending";
    public int Attempts { get; set; }
    public DateTime? NextAttemptAtUtc { get; set; }
    public string? LastError { get; set; }
    public DateTime? SyncedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>
/// SaleId is non-nullable here, unlike ExternalOrderRow.SaleId, so an instance always refers to an
/// existing sale.
/// </summary>
public sealed class AcceptedOrderSaleRow
{
    public Guid OrderId { get; set; }
    public Guid BranchId { get; set; }
    public string Token { get; set; } = "";
    public string OrderType { get; set; } = "";
    public Guid SaleId { get; set; }
    public string SaleStatus { get; set; } = "";
    public string? FulfillmentStatus { get; set; }
    public string? ServiceType { get; set; }
    public decimal PaidTotal { get; set; }
}
