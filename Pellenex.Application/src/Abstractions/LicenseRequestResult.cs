namespace Pellenex.Application.Abstractions;

/// <summary>
/// Outcome of a destek-talep submission. <see cref="Code"/> is the short
/// human-readable code the customer reads back to support. An unreachable
/// key store is deliberately distinct from an invalid key: a transient outage
/// must not rotate a key out or invite support to "fix" it.
/// </summary>
public sealed record LicenseRequestResult(
    LicenseRequestOutcome Outcome,
    string? Code,
    string? Status,
    string? Message,
    string? Hardware = null,
    string? RegisteredBranch = null,
    string? LicensePackage = null,
    // Only set when GetStatusAsync resolves a request to Activated — the
    // OnlineActivationClient invariant (SPEC §21) that an Activated /available
    // outcome ALWAYS carries a non-null LicenseKey. Threaded through here (not
    // inferred) so the caller can persist the key under the exact same
    // "never a half-persisted customer" discipline OnlineActivationClient
    // follows. Null for every other outcome/state.
    string? LicenseKey = null,
    bool CandidateUnresolved = false,
    string? UnresolvedReason = null,
    string? FoundOnServerName = null,
    string? FoundOnServerAddress = null,
    string? ConflictServerAddress = null)
{
    /// <summary>
    /// IsSuccess is false for both Invalid and ServerUnreachable, so read Outcome when the
    /// difference matters, since an outage must not be handled like an invalid request.
    /// CandidateUnresolved and the server fields do not affect this flag.
    /// </summary>
    public bool IsSuccess => Outcome == LicenseRequestOutcome.Success;
}
