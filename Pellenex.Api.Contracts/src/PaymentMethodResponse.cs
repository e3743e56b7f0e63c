namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Ödeme yöntemi bazında toplu tutar + işlem sayısı.
/// </summary>
public sealed record PaymentMethodResponse(
    string Method,
    decimal Amount,
    int Count);
