using Pellenex.Application.Fiscal.Tsm;
using Pellenex.Domain.Fiscal;
using Pellenex.Fiscal.Contracts;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Kasanın mali kanal hedefi: mod, cihaz kaydı, kısımlar ve TSM kanalında hazır hedef.
/// </summary>
internal sealed record FiscalChannelTarget(
    Guid Terminal,
    string Mode,
    FiscalDevice? Device,
    List<FiscalSection> Sections,
    TsmPrepareTarget? Tsm)
{
    /// <summary>
    /// Ordinal, case-sensitive comparison: only the exact text "Tsm" selects the TSM channel and
    /// its CSN.
    /// </summary>
    public bool IsTsm => Mode == "Tsm";

    /// <summary>TSM kanalında hedefin CSN'i, aksi halde cihazın seri numarası.</summary>
    public string? DeviceSerialNo => IsTsm ? this.Tsm?.Csn : Device?.SerialNo;
}
