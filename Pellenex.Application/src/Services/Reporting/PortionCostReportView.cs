/*
 * Holds one portion-cost report as a single immutable record: its UTC time window, product rows,
 * totals, waste summaries and entries, and production.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Application.Services.Reporting;

public sealed record PortionCostReportView(
    DateTime FromUtc,
    DateTime ToUtc,
    IReadOnlyList<PortionCostProductRow> Products,
    PortionCostTotals Totals,
    IReadOnlyList<PortionWasteSummary> WasteByReason,
    IReadOnlyList<PortionWasteEntry> WasteEntries,
    IReadOnlyList<PortionProductionSummary> Production);
