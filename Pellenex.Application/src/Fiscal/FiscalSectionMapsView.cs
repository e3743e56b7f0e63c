namespace Pellenex.Application.Fiscal;

/// <summary>Terminalin saklı vergi oranı/kategori→section haritaları (admin UI için).</summary>
public sealed record FiscalSectionMapsView(
    string DeviceSerialNo,
    IReadOnlyList<FiscalSectionMapEntry> Rates,
    IReadOnlyList<FiscalSectionMapEntry> Categories);
