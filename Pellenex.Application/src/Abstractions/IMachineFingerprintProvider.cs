namespace Pellenex.Application.Abstractions;

/// <summary>
/// The customer's own, stable machine code — the license is bound to it
/// (see <c>EntitlementFile.MachineCode</c>).
/// </summary>
/// <remarks>
/// Implementations MUST stay very obviously separate from the online-backup
/// hardware-id seed (Pellenex.Realtime.Server.Auth.DeviceTokenMath) — that one
/// derives server-side from the device token, and is far too volatile to bind
/// a license to (its edition is computed but never enforced).
/// </remarks>
public interface IMachineFingerprintProvider
{
    /// <summary>The grouped display code, e.g. "XXXX-XXXX-XXXX-XXXX".</summary>
    string GetMachineCode();
}
