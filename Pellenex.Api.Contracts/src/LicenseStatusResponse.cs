/*
 * Describes whether a license is valid and its machine code, customer, versions and modules. Trial
 * fields default to no trial when not supplied.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record LicenseStatusResponse(
    bool IsValid,
    string? InvalidReason,
    string? MachineCode,
    string? Customer,
    int? MajorVersion,
    IReadOnlyList<string>? Modules,
    string? AppVersion,
    int AppMajorVersion,
    bool IsTrial = false,
    DateTime? TrialEndsUtc = null,
    int? TrialDaysLeft = null,
    bool CanStartTrial = false,
    int TrialDurationDays = 0,
    string? Warning = null);
