/*
 * Immutable records carry a sale line's quantity, prices, tax and status flags, and each modifier
 * chosen for the line; the trailing line members default to null, so callers may leave them out.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Immutable snapshot of a sale line.
/// </summary>
public sealed record SaleSnapshotLineDto(
    Guid Id,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineTotal,
    decimal TaxRate,
    decimal TaxAmount,
    string? Note,
    bool IsComplimentary,
    bool IsVoided,
    IReadOnlyList<SaleLineModifierDto>? Modifiers = null,
    decimal? BaseUnitPrice = null,
    int? SeatNo = null,
    string? PrepState = null,
    int? CourseNo = null,
    string? SystemKind = null);

/// <summary>
/// Each modifier names a group and an option, by Guid and by name, with a decimal price delta and a
/// portion flag; a line holds these in its optional Modifiers list.
/// </summary>
public sealed record SaleLineModifierDto(
    Guid GroupId,
    Guid OptionId,
    string GroupName,
    string OptionName,
    decimal PriceDelta,
    bool IsPortion);
