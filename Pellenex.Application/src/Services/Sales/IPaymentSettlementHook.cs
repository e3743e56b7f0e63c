using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Validates and applies settlement-related payment rows of a sale.
/// </summary>
internal interface IPaymentSettlementHook
{
    /// <summary>
    /// Whether the payment rows are acceptable; returns the error when they are not.
    /// </summary>
    Task<Error?> ValidateAsync(Sale sale, IReadOnlyList<PaymentDto> payments, CancellationToken ct);

    /// <summary>Runs after the payment rows are inserted.</summary>
    Task ApplyAsync(Sale sale, IReadOnlyList<Payment> insertedPayments, CancellationToken ct);
}
