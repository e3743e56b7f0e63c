/*
 * Immutable records for reading, creating and updating payment method definitions.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record PaymentMethodDefinitionResponse(Guid Id, string Name, string Code, int SortOrder, bool IsActive, string Kind = "Custom", string? OperatorCode = null);

/// <summary>
/// Unlike the update request, omitted SortOrder and IsActive default here to 0 and true.
/// </summary>
public sealed record CreatePaymentMethodRequest(string Name, string Code, int SortOrder = 0, bool IsActive = true, string? Kind = null, string? OperatorCode = null);

public sealed record UpdatePaymentMethodRequest(string Name, string Code, int SortOrder, bool IsActive, string? Kind = null, string? OperatorCode = null);
