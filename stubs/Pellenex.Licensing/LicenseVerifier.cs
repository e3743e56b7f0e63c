// STAND-IN for the maker's licence assembly (Pellenex.Licensing), which can't be had here.
// Only the members that 002_PellenexInfrastructure calls. The verifier refuses every licence:
// no key exists for it, so the 14-day trial (TrialStore) is the only way past the licence gate.
namespace Pellenex.Licensing;

/// <summary>Outcome of a licence check.</summary>
public sealed record LicenseCheck(
    bool IsValid,
    string? InvalidReason,
    string? Customer,
    IReadOnlyList<string> Modules,
    int MajorVersion);

/// <summary>Stand-in verifier: every token is refused.</summary>
public sealed class LicenseVerifier
{
    private LicenseVerifier() { }

    public static LicenseVerifier FromEmbeddedKey() => new();

    public LicenseCheck Verify(string token, string? machineCode, int appMajor) =>
        new(false, "Lisans doğrulanamadı (bu kurulumda lisans anahtarı yok).", null, Array.Empty<string>(), appMajor);
}
