/*
 * Immutable positional records carry dashboard summaries (daily revenue, low stock, due supplier
 * payments, recent sales) and reservation requests; being records, they compare by value.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record DashboardDailyRevenueResponse(DateOnly Date, decimal Revenue);
public sealed record LowStockResponse(Guid ProductId, string ProductName, decimal Quantity, decimal ReorderLevel);
public sealed record DashboardDuePaymentResponse(string SupplierName, string InvoiceNo, DateOnly DueDate, decimal GrandTotal);
public sealed record DashboardRecentSaleResponse(string Number, decimal GrandTotal, string Status, DateTime CreatedAtUtc);
/// <summary>
/// Only PartySize and StartsAtUtc are required; every other parameter defaults to null, and
/// AcknowledgeConflict defaults to false.
/// </summary>
public sealed record SaveReservationRequest(int PartySize, DateTime StartsAtUtc, int? DurationMinutes = null, string? CustomerName = null, string? CustomerPhone = null, string? Note = null, IReadOnlyList<Guid>? TableIds = null, bool AcknowledgeConflict = false, Guid? RequestId = null);
public sealed record ReservationCommandRequest(Guid? RequestId = null);
