namespace Pellenex.Application.Services.Setup;

/// <summary>Sube isletme kimligi + kurulum ozeti (Sube Kurulum Sihirbazi).</summary>
public sealed record BusinessProfileDto(
    string Name,
    string Address,
    string Phone,
    string? TaxOffice,
    string? TaxNumber,
    bool SetupRequired,
    DateTime? SetupCompletedAtUtc);

/// <summary>Adisyon/raporlar icin isletme baslik bilgisi.</summary>
public sealed record ReceiptBusinessHeader(string? Name, string? Address, string? Phone);
