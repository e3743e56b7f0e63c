namespace Pellenex.Application.Abstractions;

/// <summary>Outcome of a destek-talep call.</summary>
public enum LicenseRequestOutcome
{
    Success = 0,
    Invalid = 1,
    /// <summary>
    /// Kept apart from Invalid, so an outage is not treated as bad input.
    /// </summary>
    ServerUnreachable = 2,
}
