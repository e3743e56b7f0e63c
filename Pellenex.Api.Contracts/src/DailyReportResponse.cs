/*
 * Holds one date's report as an immutable record: time zone identifier, revenue, count and credit
 * totals, cash/card/credit splits, and hourly and top-product lists.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Api.Contracts.Dto;

public sealed record DailyReportResponse(
    DateOnly Date,
    string TimezoneId,
    decimal TotalRevenue, decimal YesterdayRevenue, decimal AvgBasket,
    int SalesCount, int OpenTableCount, decimal PendingTableRevenue,
    decimal CreditOutstanding, int CreditCustomerCount,
    decimal CashSplit, decimal CardSplit, decimal CreditSplit,
    IReadOnlyList<HourBucketResponse> Hourly,
    IReadOnlyList<TopProductResponse> TopProducts);
