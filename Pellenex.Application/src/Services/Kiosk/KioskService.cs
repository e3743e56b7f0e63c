/*
 * Runs a self-service kiosk. It reads and saves the kiosk settings, builds the kiosk menu from the
 * branch's latest menu publication, and turns a customer basket into an open take-away order.
 * Every public method opens a unit-of-work transaction and reads the settings through
 * ReadSettingsAsync, which supplies defaults when no row exists. PlaceOrderAsync checks the basket
 * shape first. It then checks each line against the visible published menu and the product's
 * current sale state, rolls the read transaction back, and only then hands the built cart to
 * SaleOrderService.CreateAsync.
 */
using System.Data;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Catalog;
using Pellenex.Application.Services.Printing;
using Pellenex.Application.Services.Sales;
using Pellenex.Application.Services.Setup;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Options;

namespace Pellenex.Application.Services.Kiosk;

/// <summary>Müşteriye dönük self-servis kiyosk (sipariş noktası).</summary>
/// <remarks>
/// <para>
/// Müşteri menüyü gezip kendi siparişini verir; ödeme kasada alınır.
/// </para>
/// <para>
/// Sipariş, paket sipariş olarak açılır ve ödemesi teslimde (kasada) kapanır.
/// Kiyosk siparişi <c>Source = "kiosk"</c> ve müşterinin gönderdiği <c>RequestId</c>
/// (<c>ExternalRef</c>) ile kaydedilir.
/// </para>
/// <para>Bir siparişte toplam 60 adetten fazla ürün olamaz.</para>
/// </remarks>
public sealed class KioskService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; SaveSettingsAsync and
    /// ParseList share these options, so the stored JSON lists round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public const string Source = "kiosk";
    public const int MaxLines = 40;
    public const int MaxQuantity = 20;
    public const int MaxTotalQuantity = 60;
    public const int MaxWelcomeLength = 120;
    /// <summary>
    /// Returned as a Conflict by PlaceOrderAsync when the settings have Enabled set to false.
    /// </summary>
    public const string DisabledMessage = "Kiosk kapalı.";
    /// <summary>
    /// Used only when no settings row exists yet.
    /// </summary>
    public const string DefaultWelcome = "Hoş geldiniz";

    /// <summary>
    /// Each public method begins a transaction on this and ends it with a commit or a rollback.
    /// </summary>
    private readonly IUnitOfWork uow;
    private readonly IKioskSettingsRepository settingsRepo;
    private readonly IMenuPublicationRepository publications;
    private readonly IProductAvailabilityRepository availability;
    private readonly IBranchRepository branches;
    private readonly IOptions<ReceiptPrintOptions> printOptions;
    private readonly IMenuCatalogRepository catalog;
    private readonly IProductRepository products;
    private readonly IComboOptionRepository comboOptions;
    private readonly ListCombosService combos;
    private readonly SaleOrderService orders;
    /// <summary>
    /// Supplies the branch for the publication, availability and catalog lookups, and the user id
    /// stamped on a settings save.
    /// </summary>
    private readonly IPosSession session;
    private readonly IClock clock;

    /// <summary>
    /// Only stores the dependencies; nothing is checked here.
    /// </summary>
    public KioskService(
        IUnitOfWork uow,
        IKioskSettingsRepository settingsRepo,
        IMenuPublicationRepository publications,
        IProductAvailabilityRepository availability,
        IBranchRepository branches,
        IOptions<ReceiptPrintOptions> printOptions,
        IMenuCatalogRepository catalog,
        IProductRepository products,
        IComboOptionRepository comboOptions,
        ListCombosService combos,
        SaleOrderService orders,
        IPosSession session,
        IClock clock)
    {
        this.uow = uow;
        this.settingsRepo = settingsRepo;
        this.publications = publications;
        this.availability = availability;
        this.branches = branches;
        this.printOptions = printOptions;
        this.catalog = catalog;
        this.products = products;
        this.comboOptions = comboOptions;
        this.combos = combos;
        this.orders = orders;
        this.session = session;
        this.clock = clock;
    }

    #region Ayarlar (tek kaynak — mobil + panel)

    /// <summary>
    /// The transaction is opened only to read and is always rolled back, so a missing row yields
    /// the defaults and is never written.
    /// </summary>
    public async Task<KioskSettingsDto> GetSettingsAsync(CancellationToken ct = default)
    {
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            return await ReadSettingsAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // salt-okunur: rollback yalnız ambient transaction'ı serbest bırakır
            await uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// All checks run before the transaction opens, so invalid input never touches the database.
    /// </summary>
    public async Task<Result<KioskSettingsDto>> SaveSettingsAsync(KioskSettingsInput input, CancellationToken ct = default)
    {
        if (input is null)
            return Result.Failure<KioskSettingsDto>(Error.Validation("İstek gövdesi gerekli."));

        // A null value means "keep current". Length is checked after trimming, so 125 characters
        // with 10 surrounding spaces still passes.
        var welcome = input.WelcomeText?.Trim();
        if (welcome != null && welcome.Length > MaxWelcomeLength)
            return Result.Failure<KioskSettingsDto>(Error.Validation($"Karşılama metni en fazla {MaxWelcomeLength} karakter olabilir."));
        // The inclusive range is 15 to 600 seconds; a null value skips the check.
        if (input.IdleSeconds is { } idle && idle is < 15 or > 600)
            return Result.Failure<KioskSettingsDto>(Error.Validation("Hareketsizlik süresi 15 ile 600 saniye arasında olmalıdır."));
        // Codes are lowercased and deduplicated, e.g. [" TR","tr","en"] becomes ["tr","en"]. An
        // empty list is kept as an explicit empty list rather than falling back to the current
        // value.
        var langs = input.Languages?.Select(l => l.Trim().ToLowerInvariant()).Distinct().ToList();
        if (langs != null && langs.Any(l => !MenuI18nCodes.IsLanguage(l)))
            return Result.Failure<KioskSettingsDto>(Error.Validation("Desteklenmeyen dil kodu."));
        // Duplicates are removed before the 200 cap, so repeated ids do not count against it. Each
        // id must parse as a Guid, but it is stored as the trimmed string, not in a normalized
        // Guid format.
        var cats = input.CategoryIds?.Select(c => c.Trim()).Distinct().ToList();
        if (cats != null && (cats.Count > 200 || cats.Any(c => !Guid.TryParse(c, out _))))
            return Result.Failure<KioskSettingsDto>(Error.Validation("Kategori kimlikleri geçersiz."));

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // gönderilmeyen (null) alanlarda şimdiki değer korunur
            var current = await ReadSettingsAsync(ct).ConfigureAwait(false);
            // Merge step: each null input field falls back to the value just read.
            var next = new KioskSettingsDto(
                input.Enabled ?? current.Enabled,
                welcome ?? current.WelcomeText,
                input.IdleSeconds ?? current.IdleSeconds,
                langs ?? current.Languages,
                cats ?? current.CategoryIds);
            // Both lists are stored as JSON text; the upsert also receives the session user and
            // the current time.
            await settingsRepo.UpsertAsync(new KioskSettingsRow
            {
                Enabled = next.Enabled,
                WelcomeText = next.WelcomeText,
                IdleSeconds = next.IdleSeconds,
                LanguagesJson = JsonSerializer.Serialize(next.Languages, Json),
                CategoryIdsJson = JsonSerializer.Serialize(next.CategoryIds, Json),
            }, session.UserId, clock.UtcNow, ct).ConfigureAwait(false);
            // The commit happens only after the upsert succeeds; the merged values are returned
            // without re-reading them.
            await uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(next);
        }
        catch
        {
            // CancellationToken.None is used so that an already cancelled token cannot stop the
            // transaction from being released before the exception is rethrown.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    #endregion

    #region Menü (açık ve oturumsuz)

    /// <summary>Kiyosk'a gösterilen menü: seçili kategorilerdeki, şu an satışta olan ürünler.</summary>
    public async Task<Result<KioskMenuDto>> GetMenuAsync(CancellationToken ct = default)
    {
        // Enabled is not checked here; the settings are returned inside the DTO.
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        var settings = await ReadSettingsAsync(ct).ConfigureAwait(false);
        // The latest publication for the session's branch; with none, the call rolls back and
        // returns a Conflict.
        var publication = await publications.GetLatestAsync(session.BranchId, ct).ConfigureAwait(false);
        if (publication is null)
        {
            await uow.RollbackAsync(ct).ConfigureAwait(false);
            return Result.Failure<KioskMenuDto>(Error.Conflict("Menü yayınlanmamış."));
        }

        // Products closed for the branch right now are marked unavailable, as on the guest menu.
        var unavailable = (await availability.ListActiveByBranchAsync(session.BranchId, clock.UtcNow, ct).ConfigureAwait(false))
            .Select(x => x.ProductId).ToHashSet();
        // The branch may be null, in which case a null name goes into the header.
        var branch = await branches.GetByIdAsync(session.BranchId, ct).ConfigureAwait(false);
        // The header combines the business name from the print options with the branch name, and
        // the unavailable set is passed to the builder.
        var menu = GuestMenuBuilder.Build(new PriceListHeader(printOptions.Value.BusinessName, branch?.Name), publication.Version,
            publication.PublishedAtUtc, publication.ContentJson, unavailable);
        // A failure from the combo listing is passed through unchanged.
        var comboList = await combos.ExecuteAsync(true, ct).ConfigureAwait(false);
        if (comboList.IsFailure)
            return Result.Failure<KioskMenuDto>(comboList.Error!);

        // Languages travel both inside the settings and as a separate field; the categories are
        // filtered by the kiosk's category setting.
        return Result.Success(new KioskMenuDto(settings, menu.BusinessName, menu.MenuVersion, settings.Languages,
            VisibleCategories(menu, settings).ToList(), comboList.Value!, Labels()));
    }

    /// <summary>
    /// Maps the guest-menu allergen labels (code, icon, label) into the kiosk DTO.
    /// </summary>
    private static IReadOnlyList<KioskAllergenLabel> Labels()
        => GuestMenuStrings.AllergenLabels().Select(a => new KioskAllergenLabel(a.Code, a.Icon, a.Label)).ToList();

    /// <summary>Ayar kategori listesi doluysa yalnız onlar; boşsa tüm kategoriler.</summary>
    private static IEnumerable<GuestMenuCategory> VisibleCategories(GuestMenu menu, KioskSettingsDto settings)
    {
        // An empty list means no filter. Otherwise ids are compared ignoring case, and a category
        // with a null CategoryId is shown only when there is no filter.
        var wanted = settings.CategoryIds.Count == 0
            ? null
            : settings.CategoryIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return menu.Categories.Where(c => wanted == null || (c.CategoryId != null && wanted.Contains(c.CategoryId)));
    }

    #endregion

    #region Sipariş

    /// <summary>Kiyosk siparişi: paket satış, ödeme kasada.</summary>
    /// <remarks>
    /// Tek okuma transaction'ı: ayarlar + yayın + satılabilirlik aynı anda okunur.
    /// Ürün tükenmiş ya da satıştan kaldırılmışsa sipariş reddedilir.
    /// </remarks>
    public async Task<Result<KioskOrderResult>> PlaceOrderAsync(Guid requestId, IReadOnlyList<KioskOrderLineInput> lines, CancellationToken ct = default)
    {
        // The request id becomes the order's ExternalRef and is also passed to CreateAsync, so an
        // empty id is rejected.
        if (requestId == Guid.Empty)
            return Result.Failure<KioskOrderResult>(Error.Validation("İşlem kimliği zorunludur."));
        if (lines == null || lines.Count == 0)
            return Result.Failure<KioskOrderResult>(Error.Validation("Sepet boş."));
        if (lines.Count > MaxLines)
            return Result.Failure<KioskOrderResult>(Error.Validation($"Sepette en fazla {MaxLines} satır olabilir."));
        // One check covers both an empty product id and an out-of-range quantity, with a single
        // message.
        if (lines.Any(l => l.ProductId == Guid.Empty || l.Quantity is < 1 or > MaxQuantity))
            return Result.Failure<KioskOrderResult>(Error.Validation($"Adet 1 ile {MaxQuantity} arasında olmalıdır."));
        // The sum is taken as long; e.g. 3 lines of 20 give 60 and pass.
        if (lines.Sum(l => (long)l.Quantity) > MaxTotalQuantity)
            return Result.Failure<KioskOrderResult>(Error.Validation(
                $"Bir siparişte en fazla {MaxTotalQuantity} adet olabilir. Lütfen kasaya başvurun."));

        // A single timestamp is used for every sale-state check, so all lines are judged at the
        // same instant.
        var now = clock.UtcNow;
        var cart = new List<CartLineDto>(lines.Count);
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Enabled is read inside the same transaction as the publication and sale states.
            var settings = await ReadSettingsAsync(ct).ConfigureAwait(false);
            if (!settings.Enabled)
                return Result.Failure<KioskOrderResult>(Error.Conflict(DisabledMessage));

            // yalnız kiyoskta görünen (yayınlı ve seçili kategorideki) ürünler sipariş edilebilir
            var publication = await publications.GetLatestAsync(session.BranchId, ct).ConfigureAwait(false);
            if (publication is null)
                return Result.Failure<KioskOrderResult>(Error.Conflict("Menü yayınlanmamış."));
            // Built with an empty header and an empty unavailable set, because only item ids are
            // used. A temporarily unavailable product passes here and is rejected below by
            // IsUnavailable, with its name in the message.
            var menu = GuestMenuBuilder.Build(new PriceListHeader(null, null), publication.Version,
                publication.PublishedAtUtc, publication.ContentJson, new HashSet<Guid>());
            var published = VisibleCategories(menu, settings)
                .SelectMany(c => c.Items)
                .Select(i => i.Id)
                .ToHashSet();

            // The first failing line rejects the whole basket, so no partial cart reaches order
            // creation.
            foreach (var line in lines)
            {
                if (!published.Contains(line.ProductId))
                    return Result.Failure<KioskOrderResult>(Error.Conflict("Sepetteki bir ürün artık satışta değil."));

                // Sale state and product are loaded once per line, so a product repeated on
                // several lines is fetched again each time.
                var state = await catalog.GetProductSaleStateAsync(line.ProductId, session.BranchId, now, null, ct)
                    .ConfigureAwait(false);
                var product = await products.GetByIdAsync(line.ProductId, ct).ConfigureAwait(false);
                // TaxId must be present because its value goes into the cart line.
                if (state is null || product is null || !state.IsActive || state.IsClosedInBranch
                    || state.TaxId == null)
                {
                    return Result.Failure<KioskOrderResult>(Error.Conflict("Sepetteki bir ürün artık satışta değil."));
                }
                if (state.IsUnavailable)
                {
                    return Result.Failure<KioskOrderResult>(Error.Conflict(
                        $"{state.ProductName} şu an yok."));
                }
                // An option id with no row is skipped. For each option found, its component
                // product must be active, open in the branch and available.
                foreach (var optId in line.ComboOptionIds ?? [])
                {
                    var opt = await comboOptions.GetByIdAsync(optId, ct).ConfigureAwait(false);
                    if (opt is null)
                        continue;
                    var comp = await catalog.GetProductSaleStateAsync(opt.ProductId, session.BranchId, now, null, ct).ConfigureAwait(false);
                    if (comp is null || !comp.IsActive || comp.IsClosedInBranch || comp.IsUnavailable)
                        return Result.Failure<KioskOrderResult>(Error.Conflict($"{comp?.ProductName ?? "Kombo bileşeni"} şu an yok."));
                }

                // The price comes from the sale state, not from the client. Line discount is zero,
                // and option lists are copied into new lists when non-empty, otherwise null.
                cart.Add(new CartLineDto(line.ProductId, product.UnitId, state.TaxId.Value, state.ProductName,
                    state.Price, line.Quantity, 0m, null,
                    line.OptionIds is { Count: > 0 } ? [.. line.OptionIds] : null,
                    false, null, null,
                    line.ComboOptionIds is { Count: > 0 } ? [.. line.ComboOptionIds] : null,
                    null, null));
            }
        }
        finally
        {
            // Only reads happened, so the transaction is always rolled back; this runs before
            // CreateAsync, which therefore runs outside this transaction.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }

        // Take-away with payment on handover; all other spec arguments are null.
        var spec = SaleOrderSpec.Create(
            "TakeAway",
            "OnHandover", // kiyosk siparişi açık kalır; ödeme kasada kapanır
            null,
            null, null,
            null,
            null, null);
        if (spec.IsFailure)
            return Result.Failure<KioskOrderResult>(spec.Error);
        // The with-expression copies the spec, adding source "kiosk" and the request id as 32 hex
        // digits without hyphens ("N" format).
        var withRef = spec.Value with { ExternalSource = Source, ExternalRef = requestId.ToString("N") };

        // Only the sale id, order number and grand total are passed back from the created order.
        var result = await orders.CreateAsync(withRef, cart, "main", null, requestId, null, false, ct).ConfigureAwait(false);
        return result.IsFailure
            ? Result.Failure<KioskOrderResult>(result.Error)
            : Result.Success(new KioskOrderResult(result.Value.SaleId, result.Value.OrderNo, result.Value.GrandTotal));
    }

    #endregion

    /// <summary>
    /// Defaults when no row exists: disabled, the default welcome text, 60 idle seconds, and empty
    /// lists, which means all categories are shown.
    /// </summary>
    private async Task<KioskSettingsDto> ReadSettingsAsync(CancellationToken ct)
    {
        var row = await settingsRepo.GetAsync(ct).ConfigureAwait(false);
        if (row is null)
            return new KioskSettingsDto(false, DefaultWelcome, 60, Array.Empty<string>(), Array.Empty<string>());
        return new KioskSettingsDto(row.Enabled, row.WelcomeText, row.IdleSeconds,
            ParseList(row.LanguagesJson), ParseList(row.CategoryIdsJson));
    }

    /// <summary>
    /// Malformed JSON yields an empty array, and the JSON literal null yields an empty list, so
    /// callers never receive null.
    /// </summary>
    private static IReadOnlyList<string> ParseList(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<List<string>>(json, Json) ?? new List<string>();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }
}
