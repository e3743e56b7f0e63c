/*
 * Immutable record shapes for stock counts: a list row with its item count, a detail view holding
 * item rows, and a result with adjustment totals.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Api.Contracts.Dto;

public sealed record StockCountListResponse(Guid Id, string Code, string Name, string Status, DateTime StartedAtUtc, int ItemCount);

public sealed record StockCountItemResponse(Guid Id, Guid ProductId, string ProductName,
    decimal ExpectedQty, decimal CountedQty, decimal Difference);

/// <summary>
/// CompletedAtUtc and Note are nullable; Items is exposed read-only.
/// </summary>
public sealed record StockCountDetailResponse(Guid Id, Guid BranchId, Guid WarehouseId,
    string Code, string Name, string Status, DateTime StartedAtUtc, DateTime? CompletedAtUtc, string? Note,
    IReadOnlyList<StockCountItemResponse> Items);

public sealed record StockCountResultResponse(int AdjustedCount, decimal TotalPositive, decimal TotalNegative, int SkippedCount);
