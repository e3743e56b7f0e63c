/*
 * Immutable record type whose only data is a branch identifier.
 */
namespace Pellenex.Application.Services.Sales;
/// <summary>
/// Positional record, so instances with equal BranchId values compare equal.
/// </summary>
public sealed record SystemVoidContext(Guid BranchId);
