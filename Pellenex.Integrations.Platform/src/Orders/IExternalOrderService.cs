/*
 * Declares immutable records describing an order from an external platform (its items, totals,
 * flags, reject reasons and commands) and a record pairing a remote product code with its name.
 */
using Pellenex.Shared;
namespace Pellenex.Integrations.Platform.Orders;

/// <summary>
/// Record equality compares Items and the other lists by reference, not by contents. The last five
/// parameters have defaults, so callers may omit them.
/// </summary>
public sealed record ExternalOrderDto(
    Guid Id,
    string Platform,
    string Code,
    string? ShortCode,
    string OrderType,
    string Status,
    bool IsTest,
    bool IsPreOrder,
    string PaymentStatus,
    string PaymentType,
    string CustomerName,
    string CustomerPhoneMasked,
    string? Comment,
    IReadOnlyList<ExternalOrderItemDto> Items,
    decimal PlatformTotal,
    decimal? SaleTotal,
    bool PriceMismatch,
    DateTime? ExpiryUtc,
    DateTime ReceivedAtUtc,
    Guid? SaleId,
    string? PlatformStatus,
    DateTime? PlatformCancelledAtUtc,
    string? CancelWarning,
    string? RejectReason,
    bool CanAccept,
    IReadOnlyList<UnmappedProductDto> UnmappedProducts,
    IReadOnlyList<RejectReason> RejectReasons,
    IReadOnlyList<ExternalOrderCommandDto> Commands,
    bool CollectionPending = false,
    bool AcceptCommandFailed = false,
    string? AcceptCommandMessage = null,
    string? FailureMessage = null,
    string? SourceApp = null);

/// <summary>
/// Holds only the remote code and name.
/// </summary>
public sealed record UnmappedProductDto(string RemoteCode, string Name);
