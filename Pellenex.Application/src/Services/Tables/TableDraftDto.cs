/*
 * Immutable records describe a table's draft order, its lines, a lighter summary and the outcome
 * of a save.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Application.Services.Tables
{
    /// <summary>
    /// The three combo fields default to null and zero, so callers that build a line may omit them.
    /// </summary>
    public sealed record TableDraftLine(
        Guid ProductId,
        string ProductName,
        decimal UnitPrice,
        decimal Quantity,
        Guid? TaxId,
        decimal TaxRate,
        bool TaxInclusive,
        Guid? UnitId,
        string? Note,
        int? SeatNo,
        int? CourseNo,
        List<TableDraftModifier> Modifiers,
        // Avantajlı ürün frozen truth on the draft line
        List<Guid>? ComboOptionIds = null,
        string? ComboSummary = null,
        decimal ComboExtra = 0m);

    public sealed record TableDraftDto(
        Guid TableId,
        IReadOnlyList<TableDraftLine> Lines,
        int Version,
        decimal EstimatedTotal,
        DateTime UpdatedAtUtc,
        string? UpdatedByName);

    /// <summary>
    /// Carries the line count and totals but not the lines themselves.
    /// </summary>
    public sealed record TableDraftSummaryDto(
        Guid TableId,
        int LineCount,
        decimal EstimatedTotal,
        int Version,
        DateTime UpdatedAtUtc,
        string? UpdatedByName);

    /// <summary>
    /// Draft is nullable, so a result can report its Kind without carrying a draft.
    /// </summary>
    public sealed record TableDraftSaveResult(
        TableDraftSaveKind Kind,
        TableDraftDto? Draft);
}
