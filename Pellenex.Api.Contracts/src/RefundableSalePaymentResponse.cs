using Pellenex.Domain.Common;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Method uses the domain PaymentMethod enum, so this contract depends on Pellenex.Domain.Common.
/// </summary>
public sealed record RefundableSalePaymentResponse(
    PaymentMethod Method,
    decimal Amount);
