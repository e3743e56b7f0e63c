/*
 * Declares immutable report rows for approval counts per capability, reprint exceptions, slow
 * kitchen preparations and late orders.
 */
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Printing;
using Pellenex.Domain.Sales;


namespace Pellenex.Application.Services.Reporting;

public sealed record ApprovalCapabilityCount(string Capability, string CapabilityLabel, int Count);

/// <summary>
/// UserId is nullable, so a reprint row can exist without a user identifier.
/// </summary>
public sealed record ReprintExceptionItem(
    Guid PrintJobId, DateTime CreatedAtUtc, string Kind, string StationCode,
    string TicketNumber, string Reason, int CopyNumber, Guid? UserId, string UserName);

public sealed record SlowPreparationItem(
    Guid KitchenItemId, string ProductName, string StationName,
    string TicketNumber, string TableName, DateTime StartedAtUtc, DateTime ReadyAtUtc, double PrepMinutes);

/// <summary>
/// OrderNo is nullable, so a late-order row may carry no order number.
/// </summary>
public sealed record LateOrderItem(
    Guid SaleId, int? OrderNo, string ServiceType, string ServiceTypeLabel,
    DateTime PromisedReadyAtUtc, DateTime ReadyAtUtc, double DelayMinutes, string ReadySource);
