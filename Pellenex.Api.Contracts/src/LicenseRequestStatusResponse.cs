/*
 * Reports the state, code and message of a license request alongside the resulting license status.
 */
namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// LostModules defaults to null and AutoRetry to true when omitted.
/// </summary>
public sealed record LicenseRequestStatusResponse(
    string State,
    string Code,
    string Message,
    string? Warning,
    LicenseStatusResponse License,
    string[]? LostModules = null,
    bool AutoRetry = true);
