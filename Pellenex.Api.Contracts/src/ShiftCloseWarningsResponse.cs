/*
 * Immutable record of table, partial-payment and print-job counts; HasWarnings is a stored flag,
 * not derived from them.
 */
using System.Collections.Generic;

namespace Pellenex.Api.Contracts.Dto;

public sealed record ShiftCloseWarningsResponse(
    bool HasWarnings,
    int OpenTableSaleCount,
    IReadOnlyList<string> OpenTableNames,
    int PartiallyPaidOpenSaleCount,
    decimal PartiallyPaidAmount,
    int FailedPrintJobCount,
    int UncertainPrintJobCount);
