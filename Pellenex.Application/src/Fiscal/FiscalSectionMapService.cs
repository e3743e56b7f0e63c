/*
 * Manages which fiscal-device section number each tax rate, and each category-and-rate pair, is
 * sent to, per terminal. Every call first resolves the terminal from the current session. The
 * write calls then check requested sections against the section list stored on the terminal's
 * device, persist through the map repository inside FiscalHelpers.WriteAsync, and answer with a
 * freshly read view. Rate maps are the rows with no CategoryId and category maps are the rows with
 * one, so a single per-terminal listing feeds both halves of the view.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Fiscal;
using Pellenex.Fiscal.Contracts;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Section (KDV oran) eşlemesi ekranının uygulama servisi. Oran eşlemesi POS'un
/// satışı KOMUT olarak koyduğu <b>kısım numarasını</b> hedefler.
/// </summary>
public sealed class FiscalSectionMapService(
    IUnitOfWork uow,
    IFiscalDeviceRepository devices,
    IFiscalSectionMapRepository maps,
    ICategoryRepository categories,
    ICashSessionRepository cashSessions,
    IPosSession session,
    ILogger<FiscalSectionMapService> logger,
    ITerminalRepository? terminals = null)
{
    /// <summary>Bu kasanın terminali ve ÖKC'sinin bildirdiği kısımlar.</summary>
    private async Task<(Guid Terminal, List<FiscalSection>? Sections, Error? Error)> LoadAsync(
        CancellationToken ct, bool requireDevice = true)
    {
        var terminal = await FiscalHelpers.ResolveTerminalAsync(session, cashSessions, terminals, ct);
        // A null terminal means the session has no till behind it, so the call fails before any
        // device lookup.
        if (terminal is null)
            return (Guid.Empty, null, Error.Validation("Bu oturum bir kasaya bağlı değil; önce vardiya açın."));

        var device = await devices.GetByTerminalAsync(terminal.Value, ct);
        // Sections are stored as JSON on the device. A missing device or a null deserialization
        // result becomes an empty list, so the sections returned on success are never null.
        var sections = FiscalJson.Deserialize<List<FiscalSection>>(device?.Sections) ?? [];

        // With requireDevice set, an unknown device and a device that reported zero sections are
        // rejected alike, since no section number could pass Validate.
        if (requireDevice && (device is null || sections.Count == 0))
            return (terminal.Value, null, Error.Validation(
                "ÖKC tanınmıyor: önce ÖKC Agent'ı çalıştırıp cihaz kısımlarını eşitleyin."));

        return (terminal.Value, sections, null);
    }

    /// <summary>
    /// Eşlenen kısım cihazın bildirdiği kısımlardan biri olmalı VE o kısmın oranı
    /// <c>rateBp</c>'ye eşit olmalı.
    /// </summary>
    private static Error? Validate(IReadOnlyList<FiscalSection> sections, int rateBp, int sectionNo)
    {
        // If the device lists the same section number twice, the first entry decides.
        var section = sections.FirstOrDefault(s => s.SectionNo == sectionNo);
        if (section is null)
            return Error.Validation($"{sectionNo} numaralı kısım cihazda yok; cihazdaki kısımlardan birini seçin.");

        // Example: if section 3 is reported at 1000 but rateBp is 2000, the section is rejected
        // even though it exists.
        if (section.TaxRateBp != rateBp)
            return Error.Validation(
                $"{sectionNo} numaralı kısım cihazda {FiscalUnits.FormatRate(section.TaxRateBp)}, " +
                $"eşlenen oran {FiscalUnits.FormatRate(rateBp)}; aynı orandaki bir kısım seçin.");

        return null;
    }

    /// <summary>
    /// Re-reads the device for its serial number and splits all terminal rows by whether CategoryId
    /// is set. The write paths call it last so the view includes what they just saved.
    /// </summary>
    private async Task<Result<FiscalSectionMapsView>> ViewAsync(Guid terminal, List<FiscalSection> _,
        CancellationToken ct)
    {
        var device = await devices.GetByTerminalAsync(terminal, ct);
        var all = await maps.ListByTerminalAsync(terminal, ct);
        return Result.Success(new FiscalSectionMapsView(device?.SerialNo,
            all.Where(m => m.CategoryId is null).ToList(),
            all.Where(m => m.CategoryId is not null).ToList()));
    }

    /// <summary>Oran eşlemesi + kategori eşlemeleri + cihazın seri numarası.</summary>
    public Task<Result<FiscalSectionMapsView>> GetAsync(CancellationToken ct = default) =>
        FiscalHelpers.ReadAsync(uow, async () =>
        {
            // The read path builds the view inline and never loads sections, so it works without a
            // registered device; the serial number is then null.
            var terminal = await FiscalHelpers.ResolveTerminalAsync(session, cashSessions, terminals, ct);
            if (terminal is null)
                return Result.Failure<FiscalSectionMapsView>(
                    Error.Validation("Bu oturum bir kasaya bağlı değil; önce vardiya açın."));

            var device = await devices.GetByTerminalAsync(terminal.Value, ct);
            var all = await maps.ListByTerminalAsync(terminal.Value, ct);
            return Result.Success(new FiscalSectionMapsView(device?.SerialNo,
                all.Where(m => m.CategoryId is null).ToList(),
                all.Where(m => m.CategoryId is not null).ToList()));
        }, ct);

    # region Oran eşlemesi

    /// <summary>
    /// Oran → kısım tablosunu toptan kaydeder; <c>null</c> bir oranın eşlemesini
    /// kaldırır.
    /// </summary>
    public Task<Result<FiscalSectionMapsView>> SetRatesAsync(
        IReadOnlyDictionary<int, int?> rates, CancellationToken ct = default) =>
        FiscalHelpers.WriteAsync(uow, logger, "ÖKC oran eşlemesi", async () =>
        {
            var (terminal, sections, error) = await LoadAsync(ct);
            if (error is not null) return Result.Failure<FiscalSectionMapsView>(error);

            // Every entry is checked before any write. One bad rate or section therefore returns
            // before SetRateMapAsync runs for any entry.
            foreach (var (rateBp, sectionNo) in rates)
            {
                // The accepted range is 0 to 10,000 inclusive: 0 and 10,000 pass, while 10,001 and
                // -1 fail.
                if (rateBp is < 0 or > 10_000)
                    return Result.Failure<FiscalSectionMapsView>(
                        Error.Validation($"Geçersiz KDV oranı: {rateBp}."));

                // A null section number is a removal and skips device validation, so a rate can be
                // unmapped even when no matching section remains.
                if (sectionNo is { } number)
                {
                    var invalid = Validate(sections!, rateBp, number);
                    if (invalid is not null)
                        return Result.Failure<FiscalSectionMapsView>(invalid);
                }
            }

            // Second pass, reached only when all entries are valid; each write records the session
            // user.
            foreach (var (rateBp, sectionNo) in rates)
                await maps.SetRateMapAsync(terminal, rateBp, sectionNo, session.UserId, ct);

            return await ViewAsync(terminal, sections!, ct);
        }, ct);

    # endregion

    # region Kategori eşlemesi (categoryId)

    /// <summary>
    /// Bir kategorinin verilen orandaki satırlarını verilen kısma koyar.
    /// </summary>
    public Task<Result<FiscalSectionMapsView>> UpsertCategoryAsync(
        Guid categoryId, int rateBp, int sectionNo, CancellationToken ct = default) =>
        FiscalHelpers.WriteAsync(uow, logger, "ÖKC kategori eşlemesi", async () =>
        {
            var (terminal, sections, error) = await LoadAsync(ct);
            if (error is not null) return Result.Failure<FiscalSectionMapsView>(error);

            // After the device load, the checks run in this order: rate range, then category
            // existence, then section match.
            if (rateBp is < 0 or > 10_000)
                return Result.Failure<FiscalSectionMapsView>(Error.Validation($"Geçersiz KDV oranı: {rateBp}."));

            if (await categories.GetByIdAsync(categoryId, ct) is null)
                return Result.Failure<FiscalSectionMapsView>(Error.NotFound("Kategori"));

            var invalid = Validate(sections!, rateBp, sectionNo);
            if (invalid is not null) return Result.Failure<FiscalSectionMapsView>(invalid);

            // Category maps are per rate, so one category can send different rates to different
            // sections.
            await maps.UpsertCategoryMapAsync(terminal, categoryId, rateBp, sectionNo, session.UserId, ct);

            return await ViewAsync(terminal, sections!, ct);
        }, ct);

    /// <summary>Verilen oran satırıyla, oranı verilmezse kategorinin tüm satırlarını kaldırır.</summary>
    public Task<Result<FiscalSectionMapsView>> DeleteCategoryAsync(
        Guid categoryId, int? rateBp, CancellationToken ct = default) =>
        FiscalHelpers.WriteAsync(uow, logger, "ÖKC kategori eşlemesi silme", async () =>
        {
            // The device is not required here, so category maps can still be removed after the
            // device is gone or reports no sections. Sections is then an empty list.
            var (terminal, sections, error) = await LoadAsync(ct, requireDevice: false);
            if (error is not null) return Result.Failure<FiscalSectionMapsView>(error);

            // Zero deleted rows means nothing matched this terminal, category and rate filter,
            // which is reported as not found rather than success.
            if (await maps.DeleteCategoryMapAsync(terminal, categoryId, rateBp, ct) == 0)
                return Result.Failure<FiscalSectionMapsView>(Error.NotFound("Kategori eşlemesi"));

            return await ViewAsync(terminal, sections!, ct);
        }, ct);

    # endregion
}
