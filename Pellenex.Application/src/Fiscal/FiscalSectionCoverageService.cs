/*
 * Builds a fiscal coverage report for the current session's terminal. It resolves the terminal,
 * loads that terminal's fiscal device, reads the device's stored section list and the terminal's
 * section maps, then classifies every active catalog product against them. Products that resolve
 * are only counted. The rest are tallied by tax rate in basis points, fixed-price flag and issue
 * kind, keeping up to five sample names per group. A missing terminal gives a validation failure,
 * while a missing device or an empty section list gives a report marked device-unknown with zero
 * counts.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Fiscal.Contracts;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Fiscal;

/// <summary>Tek bir coverage sorununu tarif eden değer nesnesi.</summary>
public sealed record FiscalCoverageIssue(
    int TaxRateBp,
    bool IsFixedPrice,
    FiscalSectionIssueKind Kind,
    int ProductCount,
    IReadOnlyList<string> SampleProductNames);

/// <summary>Coverage denetimi sonucu.</summary>
public sealed record FiscalCoverageReport(
    bool DeviceKnown,
    DateTime? SyncedAtUtc,
    int ResolvedCount,
    int UnresolvedCount,
    IReadOnlyList<FiscalCoverageIssue> Issues);

/// <summary>
/// Aktif ürünlerin her birini kayıtlı sections + map ile çözer ve
/// çözülemeyen fiscal seçim problemlerini türlerine göre gruplayarak raporlar.
/// </summary>
public sealed class FiscalSectionCoverageService
{
    private readonly IUnitOfWork uow;
    private readonly IFiscalDeviceRepository devices;
    private readonly IFiscalCatalogRepository catalog;
    private readonly IFiscalSectionMapRepository maps;
    private readonly ICashSessionRepository cashSessions;
    private readonly IPosSession session;
    /// <summary>
    /// Optional; it is handed as-is, possibly null, to terminal resolution.
    /// </summary>
    private readonly ITerminalRepository? terminals;

    public FiscalSectionCoverageService(
        IUnitOfWork uow,
        IFiscalDeviceRepository devices,
        IFiscalCatalogRepository catalog,
        IFiscalSectionMapRepository maps,
        ICashSessionRepository cashSessions,
        IPosSession session,
        ITerminalRepository? terminals = null)
    {
        this.uow = uow;
        this.devices = devices;
        this.catalog = catalog;
        this.maps = maps;
        this.cashSessions = cashSessions;
        this.session = session;
        this.terminals = terminals;
    }

    private const int SampleLimit = 5;

    public Task<Result<FiscalCoverageReport>> GetAsync(CancellationToken ct = default)
        => FiscalHelpers.ReadAsync(uow, async () =>
        {
            var terminal = await FiscalHelpers.ResolveTerminalAsync(session, cashSessions, terminals, ct)
                .ConfigureAwait(false);
            if (terminal is null)
                return Result.Failure<FiscalCoverageReport>(
                    Pellenex.Shared.Errors.Error.Validation("Bu oturum bir kasaya bağlı değil; önce vardiya açın."));

            var device = await devices.GetByTerminalAsync(terminal.Value, ct).ConfigureAwait(false);
            var sections = FiscalJson.Deserialize<List<FiscalSection>>(device?.Sections) ?? [];
            // Sections come from the device's stored JSON, and a null result becomes an empty
            // list. So a missing device and a device with no sections both stop here, before any
            // maps or products are read.
            if (device is null || sections.Count == 0)
                return Result.Success(new FiscalCoverageReport(false, device?.SyncedAtUtc, 0, 0, []));

            var mapList = await maps.ListByTerminalAsync(terminal.Value, ct).ConfigureAwait(false);
            var coverage = await catalog.ListActiveCoverageProductsAsync(ct).ConfigureAwait(false);

            var resolved = 0;
            // groups keeps the capped sample names and counts keeps the full total for each key.
            // Both are filled for every key, so groups[c.Key] below always exists.
            var groups = new Dictionary<(int Rate, bool Fixed, FiscalSectionIssueKind Kind), List<string>>();
            var counts = new Dictionary<(int Rate, bool Fixed, FiscalSectionIssueKind Kind), int>();

            foreach (var p in coverage)
            {
                var rate = FiscalUnits.ToRateBp(p.TaxRate);
                // Such products are skipped entirely and are counted as neither resolved nor
                // unresolved.
                if (rate is null) continue; // bozuk tax rate
                var kind = FiscalSectionResolver.Classify(
                    new FiscalSectionQuery(p.Name, rate.Value, p.IsFixedPrice, p.FiscalSectionNo, p.CategoryId),
                    sections, mapList);
                // A null classification means the product resolved to a section.
                if (kind is null) { resolved++; continue; }

                var key = (rate.Value, p.IsFixedPrice, kind.Value);
                counts[key] = counts.GetValueOrDefault(key) + 1;
                if (!groups.TryGetValue(key, out var names)) groups[key] = names = [];
                // For example, seven products with the same key give a count of 7 but only the
                // first five names.
                if (names.Count < SampleLimit) names.Add(p.Name);
            }

            // Issues are ordered by rate, then non-fixed before fixed (false sorts first), then by
            // the issue kind's enum order.
            var issues = counts
                .OrderBy(c => c.Key.Rate).ThenBy(c => c.Key.Fixed).ThenBy(c => c.Key.Kind)
                .Select(c => new FiscalCoverageIssue(c.Key.Rate, c.Key.Fixed, c.Key.Kind, c.Value, groups[c.Key]))
                .ToList();

            // UnresolvedCount is the sum of the full group counts, not of the sample lists.
            return Result.Success(new FiscalCoverageReport(
                true,
                device.SyncedAtUtc,
                resolved,
                counts.Values.Sum(),
                issues));
        }, ct);
}
