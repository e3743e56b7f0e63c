/*
 * Request records for creating and updating suppliers and recording supplier payments.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CreateSupplierRequest(string Name, string? Phone, string? TaxNo);
public sealed record UpdateSupplierRequest(string Name, string? Phone, string? TaxNo, bool IsActive);
/// <summary>
/// RequestId may be omitted, leaving it null.
/// </summary>
public sealed record SupplierPaymentRequest(decimal Amount, string? Note, Guid? RequestId = null);
