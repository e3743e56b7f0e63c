namespace Pellenex.Application.Abstractions;

/// <summary>
/// Outcome of an online activation attempt against the activation server
/// (SPEC §21). <c>InvalidKey</c>/<c>SeatsFull</c> are post-migration wire
/// codes; <c>Success</c>/<c>ServerUnreachable</c> are client-side only.
/// </summary>
public enum OnlineActivationStatus
{
    /// <summary>
    /// Success is zero, so default(OnlineActivationStatus) reads as Success; always set Status
    /// explicitly rather than relying on the default.
    /// </summary>
    Success = 0,
    InvalidKey = 1,
    SeatsFull = 2,
    /// <summary>
    /// Client-side only: no server verdict arrived, so LicenseKey stays null and the key should not
    /// be treated as invalid.
    /// </summary>
    ServerUnreachable = 3,
    Rejected = 4,
    MachineLimitReached = 5,
}
