/*
 * Result of FiscalPaymentMapper: rebuilt payment rows, their request indexes, the kuruş total, and
 * a full-match flag.
 */
using Pellenex.Application.Services.Sales;

namespace Pellenex.Application.Fiscal;

public sealed record FiscalPaymentMapping(
    IReadOnlyList<PaymentDto> Payments,
    IReadOnlyList<int?> RequestIndexes,
    long DeviceTotalKurus,
    bool AllMatched);
