/*
 * Immutable record shapes for stock counts: a list row with an item count, per-product lines, a
 * detail view carrying those lines, and a summary of an adjustment run.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Application.Services.Inventory;

public sealed record StockCountListDto(
    Guid Id,
    string Code,
    string? Name,
    string Status,
    DateTime StartedAtUtc,
    int ItemCount);

public sealed record StockCountItemDto(
    Guid Id,
    Guid ProductId,
    string ProductName,
    decimal ExpectedQty,
    decimal CountedQty,
    decimal Difference);

/// <summary>
/// Status is carried as a string rather than the domain status enum, and CompletedAtUtc is
/// nullable.
/// </summary>
public sealed record StockCountDetailDto(
    Guid Id,
    Guid BranchId,
    Guid WarehouseId,
    string Code,
    string? Name,
    string Status,
    DateTime StartedAtUtc,
    DateTime? CompletedAtUtc,
    string? Note,
    IReadOnlyList<StockCountItemDto> Items);

public sealed record StockCountResultDto(
    int AdjustedCount,
    decimal TotalPositive,
    decimal TotalNegative,
    int SkippedCount);
