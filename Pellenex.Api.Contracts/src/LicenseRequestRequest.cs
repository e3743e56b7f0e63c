/*
 * Record carrying license request fields; only Phone is declared non-nullable, the rest optional.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record LicenseRequestRequest(
    string? Title,
    string? TaxNo,
    string? TaxOffice,
    string Phone,
    string? Email,
    string? City,
    string? Address,
    string? Note,
    string[]? Modules);
