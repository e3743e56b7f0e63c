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
}

/// <summary>
/// Result of an online activation attempt — mirrors the shape of the offline
/// activation result so a shared view can render either path uniformly.
/// </summary>
public sealed record OnlineActivationResult(
    OnlineActivationStatus Status,
    string SeatTier,
    int SeatUsed,
    int SeatTotal,
    IReadOnlyList<LicenseModule> Modules,
    // The persisted license key this result corresponds to. Non-null for a
    // Success result; null for every non-Success status.
    string? LicenseKey = null,
    // True when Status is Success but the server's anonymous /available
    // response claimed activation on a different server and no request record
    // names a server to verify it against — shown only as an explicitly
    // uncertain candidate. Always false on other statuses.
    bool CandidateUnresolved = false,
    // The stable id of the currently contacted server, distinct from its name.
    string? ServerIdentity = null,
    // The server the other record claims holds the request; set only on
    // foreign-claim responses.
    string? ForeignServerId = null,
    // Which way a foreign claim cuts; null when there is no claim.
    string? ClaimKind = null);
