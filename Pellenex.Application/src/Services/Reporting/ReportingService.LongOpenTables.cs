/*
 * Three immutable positional records carrying report rows; they hold data only and compare by
 * value.
 */
namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Nothing here ties IsOpen to ClosedAtUtc; the producer sets both.
/// </summary>
public sealed record LongOpenTableItem(
    Guid VisitId,
    string TableName,
    DateTime OpenedAtUtc,
    DateTime? ClosedAtUtc,
    bool IsOpen,
    double DurationMinutes,
    int? GuestCount,
    Guid? WaiterUserId,
    string? WaiterName);

/// <summary>
/// IsEstimated and PriceDifference default to false and null, so callers may omit them.
/// </summary>
public sealed record PriceOverrideItem(
    Guid SaleItemId,
    DateTime CreatedAtUtc,
    Guid SaleId,
    string SaleNumber,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal? ListPrice,
    Guid? CashierUserId,
    string? CashierName,
    bool IsEstimated = false,
    decimal? PriceDifference = null);

/// <summary>
/// DrawerOpenCount defaults to zero when omitted.
/// </summary>
public sealed record ExceptionUserRow(
    Guid UserId,
    string UserName,
    int VoidCount,
    int CompCount,
    int ApprovalsGiven,
    int ReprintCount,
    int PriceOverrideCount,
    int DrawerOpenCount = 0);
