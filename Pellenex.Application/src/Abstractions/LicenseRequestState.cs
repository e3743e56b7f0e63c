namespace Pellenex.Application.Abstractions;

/// <summary>
/// Lifecycle of a destek-talep, mirroring <c>license_request_status.code</c>
/// exactly (Rejected is a manual operator outcome; the rest are automatic).
/// </summary>
public enum LicenseRequestState
{
    /// <summary>
    /// Numbers must match license_request_status.code, and None, at zero, is also the enum's
    /// default.
    /// </summary>
    None = 0,              // no request record on this machine
    Pending = 1,           // sent, awaiting operator approval
    Rejected = 2,          // manually rejected — fix and Send again
    Approved = 3,          // server generated a package, ready to claim
    Activated = 4,         // package delivered and activated
}
