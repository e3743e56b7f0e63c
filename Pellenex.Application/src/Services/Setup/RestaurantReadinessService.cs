/*
 * Produces a readiness report for the current branch, listing one check per area: tables,
 * stations, printers, devices, staff, menu and taxes. ExecuteAsync loads a readiness snapshot
 * covering the last 24 hours, the active menu products and the latest menu publication. It does
 * this inside a repeatable-read transaction that is always rolled back, then passes the data to
 * Evaluate. Evaluate and its helpers are pure. Each check reports the status "ok", "warning" or
 * "error". The branch counts as ready only when no check is "error"; warnings are listed but do
 * not block.
 */
using System.Data;
using System.Linq;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Catalog;
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Services.Setup;

/// <summary>Sorun giderilebilir teşhis kontrol sonucu. Stabil codes satır sözleşmesidir.</summary>
public sealed record ReadinessCheck(string Code, string Title, string Status, string Detail, string? FixHint, int? Count);

/// <summary>Restoranın servise açık hâlini tarif eden teşhis listesi: domain hatası değil.</summary>
public sealed record RestaurantReadinessResult(bool Ready, IReadOnlyList<ReadinessCheck> Checks);

public sealed class RestaurantReadinessService
{
    private readonly IUnitOfWork _uow;
    private readonly IRestaurantReadinessRepository _readiness;
    private readonly IMenuCatalogRepository _catalog;
    private readonly IMenuPublicationRepository _publications;
    private readonly IPosSession _session;
    private readonly IClock _clock;

    public RestaurantReadinessService(
        IUnitOfWork uow, IRestaurantReadinessRepository readiness, IMenuCatalogRepository catalog,
        IMenuPublicationRepository publications, IPosSession session, IClock clock)
    {
        _uow = uow; _readiness = readiness; _catalog = catalog;
        _publications = publications; _session = session; _clock = clock;
    }

    public async Task<RestaurantReadinessResult> ExecuteAsync(CancellationToken ct = default)
    {
        // All three loads run in one repeatable-read transaction, so rows already read do not
        // change while the report is being built.
        await _uow.BeginAsync(IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
        try
        {
            var now = _clock.UtcNow;
            // The window start of now minus 24 hours is the period that the printer messages call
            // "the last 24 hours".
            var snapshot = await _readiness.LoadAsync(_session.BranchId, now.AddHours(-24), ct).ConfigureAwait(false);
            var products = await _catalog.ListActiveMenuAsync(_session.BranchId, now, ct).ConfigureAwait(false);
            var latest = await _publications.GetLatestAsync(_session.BranchId, ct).ConfigureAwait(false);
            var result = Evaluate(snapshot, products, latest);
            // The success path also rolls back, because the report never writes anything.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            return result;
        }
        catch
        {
            // CancellationToken.None lets the rollback still run when the failure came from
            // cancelling ct.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Saf değerlendirme: ağ ve DB erişimi olmadan da kontrol edilebilir.</summary>
    public static RestaurantReadinessResult Evaluate(
        RestaurantReadinessSnapshot s,
        IReadOnlyList<MenuProductSnapshot> products,
        MenuPublication? latest)
    {
        // Checks appear in the result in this fixed order, with menu and taxes appended last.
        var checks = new List<ReadinessCheck>
        {
            Tables(s), Stations(s), Printers(s), Devices(s), Users(s),
        };
        // The validator runs once, and both Menu and Taxes use its issues. Menu ignores
        // "missing_tax" issues and Taxes counts only those, so a missing tax rate is reported in
        // exactly one check.
        var issues = MenuValidator.Validate(products);
        checks.Add(Menu(issues, products, latest));
        checks.Add(Taxes(issues));
        // For example, a printers warning plus a devices warning still gives Ready true, but a
        // single error makes it false.
        return new RestaurantReadinessResult(checks.All(c => c.Status != "error"), checks);
    }

    private static ReadinessCheck Tables(RestaurantReadinessSnapshot s)
    {
        // No active tables is an error. Tables without a section give a warning whose Count is
        // just those tables; for example, 12 active tables with 3 unassigned gives a warning with
        // Count 3.
        if (s.ActiveTables == 0)
            return new ReadinessCheck("tables", "Salon ve masalar", "error",
                "Aktif masa yok.", "Yönetim › Masalar ekranından en az bir masa ekleyin.", 0);
        if (s.TablesWithoutSection > 0)
            return new ReadinessCheck("tables", "Salon ve masalar", "warning",
                $"{s.ActiveTables} aktif masadan {s.TablesWithoutSection} tanesi bir bölüme atanmamış.",
                "Masaları salon/bahçe gibi bölümlere atayın; masa planı bölüme göre gruplanır.", s.TablesWithoutSection);
        return new ReadinessCheck("tables", "Salon ve masalar", "ok",
            $"{s.ActiveTables} aktif masa tanımlı.", null, s.ActiveTables);
    }

    private static ReadinessCheck Stations(RestaurantReadinessSnapshot s)
    {
        // Zero stations is an error. Missing printers or routing only downgrade the check to a
        // warning, and the two problems are joined into one detail text.
        if (s.ActiveStations == 0)
            return new ReadinessCheck("stations", "Hazırlık istasyonları", "error",
                "Hazırlık istasyonu yok.",
                "Hazırlık istasyonları ekranından istasyon ekleyin ya da restoran/kafe şablonunu uygulayın.", 0);
        var issues = new List<string>();
        if (s.StationsWithoutPrinter.Count > 0)
            issues.Add("Mutfak yazıcısı atanmamış istasyon: " + string.Join(", ", s.StationsWithoutPrinter) + ".");
        if (s.CategoriesWithoutRouting.Count > 0)
            issues.Add("Yönlendirme kuralı olmayan kategori (varsayılan istasyona düşer): "
                + string.Join(", ", s.CategoriesWithoutRouting) + ".");
        // Count adds both problem lists, so 2 stations without a printer and 3 unrouted categories
        // give 5.
        if (issues.Count > 0)
            return new ReadinessCheck("stations", "Hazırlık istasyonları", "warning", string.Join(" ", issues),
                "Her istasyona bir mutfak yazıcısı atayın ve kategorileri istasyonlara yönlendirin.",
                s.StationsWithoutPrinter.Count + s.CategoriesWithoutRouting.Count);
        return new ReadinessCheck("stations", "Hazırlık istasyonları", "ok",
            $"{s.ActiveStations} aktif istasyon; hepsinin yazıcısı ve yönlendirmesi var.", null, s.ActiveStations);
    }

    private static ReadinessCheck Printers(RestaurantReadinessSnapshot s)
    {
        // Having no printers is only a warning, so the printers check can never make the branch
        // not ready.
        if (s.Printers.Count == 0)
            return new ReadinessCheck("printers", "Yazıcılar", "warning", "Tanımlı aktif yazıcı yok.",
                "Yönetim › Yazıcı ekranından mutfak yazıcısı ekleyin ve test fişi basın.", 0);
        var issues = new List<string>();
        foreach (var p in s.Printers)
        {
            // A printer with no jobs in the window is flagged as untested, and its failure rate is
            // not computed. Because of this branch, TotalJobs is above zero before the division
            // below.
            if (p.TotalJobs == 0) issues.Add(p.Name + ": son 24 saatte test fişi basılmadı.");
            else if (p.FailedOrUncertainJobs > 0)
            {
                // The multiplication is done in decimal before dividing, to avoid integer
                // truncation. For example, 3 failed out of 8 jobs is 37.5, which rounds away from
                // zero to 38.
                int pct = (int)Math.Round(100m * p.FailedOrUncertainJobs / p.TotalJobs, MidpointRounding.AwayFromZero);
                issues.Add($"{p.Name}: son 24 saatte {p.TotalJobs} işten {p.FailedOrUncertainJobs} tanesi başarısız ya da belirsiz (%{pct}).");
            }
        }
        // Count is the number of printers that have an issue, not the number of failed jobs.
        if (issues.Count > 0)
            return new ReadinessCheck("printers", "Yazıcılar", "warning", string.Join(" ", issues),
                "Bu ekrandan yazıcı başına test fişi basın; hata sürerse bağlantıyı kontrol edin.", issues.Count);
        return new ReadinessCheck("printers", "Yazıcılar", "ok",
            $"{s.Printers.Count} yazıcı son 24 saatte sorunsuz bastı.", null, s.Printers.Count);
    }

    private static ReadinessCheck Devices(RestaurantReadinessSnapshot s)
    {
        // Waiter devices are optional, so having none is a warning and never an error.
        if (s.ActiveDevices == 0)
            return new ReadinessCheck("devices", "Garson cihazları", "warning",
                "Eşleşmiş garson cihazı yok. Garson cihazı kullanılmıyorsa sorun değil.",
                "Yönetim › Cihazlar ekranından eşleştirme kodu üretin.", 0);
        return new ReadinessCheck("devices", "Garson cihazları", "ok",
            $"{s.ActiveDevices} eşleşmiş cihaz.", null, s.ActiveDevices);
    }

    private static ReadinessCheck Users(RestaurantReadinessSnapshot s)
    {
        var issues = new List<string>();
        // Both conditions are checked, so one message can name both missing roles. Count is still
        // the sum of both roles, so 0 service staff and 2 managers gives an error with Count 2.
        if (s.ActiveServiceStaff == 0) issues.Add("Aktif garson ya da kasiyer yok.");
        if (s.ActiveManagers == 0) issues.Add("Aktif yönetici yok.");
        if (issues.Count > 0)
            return new ReadinessCheck("users", "Personel", "error", string.Join(" ", issues),
                "Yönetim › Personel ekranından eksik rolde kullanıcı ekleyin.",
                s.ActiveServiceStaff + s.ActiveManagers);
        return new ReadinessCheck("users", "Personel", "ok",
            $"{s.ActiveServiceStaff} garson/kasiyer, {s.ActiveManagers} yönetici.", null,
            s.ActiveServiceStaff + s.ActiveManagers);
    }

    private static ReadinessCheck Menu(
        IReadOnlyList<MenuValidationIssue> issues,
        IReadOnlyList<MenuProductSnapshot> products,
        MenuPublication? latest)
    {
        // Only error-severity issues block, and "missing_tax" is left out because Taxes reports
        // it.
        int blocking = issues.Count(i => i.Severity == "error" && i.Code != "missing_tax");
        var problems = new List<string>();
        string status = "ok";
        if (blocking > 0) { problems.Add($"Menü doğrulamasında {blocking} hata var."); status = "error"; }
        // A branch with no publication at all is an error. Otherwise the menu content built from
        // the current products is hashed and compared with the published hash. A mismatch raises
        // the status to warning only if it is not already error.
        if (latest is null) { problems.Add("Menü henüz yayımlanmadı."); status = "error"; }
        else if (MenuPublicationContent.Build(products).Hash != latest.ContentHash)
        {
            problems.Add($"Yayınlanmamış menü değişikliği var (son yayın: sürüm {latest.Version}).");
            if (status == "ok") status = "warning";
        }
        // The "ok" branch is reached only when latest is non-null, because a null publication sets
        // the status to error. Count is the blocking-error total, which is 0 when the only problem
        // is an unpublished change.
        return status == "ok"
            ? new ReadinessCheck("menu", "Menü ve yayın", "ok",
                $"Menü sürüm {latest!.Version} yayında ve güncel.", null, 0)
            : new ReadinessCheck("menu", "Menü ve yayın", status, string.Join(" ", problems),
                blocking > 0 ? "Ürün ve seçenek grubu hatalarını düzeltip menüyü yayımlayın."
                             : "Menüyü yayımlayın; basılı fiyat listesi ve QR menü yayından üretilir.", blocking);
    }

    private static ReadinessCheck Taxes(IReadOnlyList<MenuValidationIssue> issues)
    {
        // This counts every "missing_tax" issue, whatever its severity, and any count above zero
        // is an error that blocks readiness.
        int missing = issues.Count(i => i.Code == "missing_tax");
        if (missing > 0)
            return new ReadinessCheck("taxes", "Vergi (KDV) tanımları", "error",
                $"{missing} aktif üründe KDV tanımı eksik.",
                "Yönetim › Ürünler ekranında ürünlere KDV oranı atayın.", missing);
        return new ReadinessCheck("taxes", "Vergi (KDV) tanımları", "ok",
            "Tüm aktif ürünlerde KDV tanımlı.", null, 0);
    }
}
