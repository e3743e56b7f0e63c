/*
 * Carries a customer's account statement as a list of individual entries plus three summary
 * amounts for debt, collection and balance.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// DateUtc may be null, and SaleId is null unless a caller passes one.
/// </summary>
public sealed record CustomerStatementLineResponse(
    DateTime? DateUtc,
    string Kind,
    string RefNo,
    string Note,
    decimal Amount,
    Guid? SaleId = null);

public sealed record CustomerStatementResponse(
    IReadOnlyList<CustomerStatementLineResponse> Lines,
    decimal TotalDebt,
    decimal TotalCollection,
    decimal CurrentBalance);
