/*
 * Keeps a cloud-hosted web menu in step with the local settings row and the latest published menu.
 * SaveAsync validates input and stores the settings in one transaction, setting the status label
 * to "pending" or "off" without contacting the cloud. RunCycleAsync then reads that row and either
 * unpublishes, or builds a snapshot through BuildAsync, hashes its JSON and uploads it when the
 * menu changed, a publish is forced or the refresh interval has passed. Every database access is a
 * short ReadCommitted unit of work: reads go through ReadAsync, which always rolls back, and
 * status changes go through WriteStatusAsync, which commits. The same row object is changed in
 * memory during a cycle, so later steps see the status and published fields written by earlier
 * ones, while GetStatusAsync and ToView turn the row into a view for the UI.
 */
using System.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Catalog;
using Pellenex.Application.Services.Printing;
using Pellenex.Application.Services.Setup;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.WebMenu;

public sealed class WebMenuSyncService
{
    /// <summary>
    /// Shared unit of work; each method that begins a transaction also commits or rolls it back
    /// before returning, and none of them nest, so no transaction is left open between calls.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly IWebMenuSettingsRepository _settings;
    private readonly IMenuPublicationRepository _publications;
    private readonly IProductAvailabilityRepository _availability;
    private readonly IBranchRepository _branches;
    private readonly IQrMenuTokenRepository _qrTokens;
    private readonly ITableRepository _tables;
    private readonly IBusinessProfileRepository _profile;
    private readonly IProductRepository _products;
    private readonly IMenuDesignRepository _designs;
    /// <summary>
    /// Product image store; it is passed into the image cache for lookups and opened directly by
    /// ReadImageAsync when bytes are needed for upload.
    /// </summary>
    private readonly IProductImageStore _images;
    /// <summary>
    /// Cache of product image references; ReadImageAsync calls Forget on an entry whose file is
    /// missing or too large, so the next build looks it up again.
    /// </summary>
    private readonly WebMenuImageCache _imageCache;
    /// <summary>
    /// Every cloud call is gated on HasCredential; without it, a cycle records a non-retryable
    /// error instead of calling the client.
    /// </summary>
    private readonly IWebMenuCloudClient _client;
    /// <summary>
    /// Only BusinessName is used, as the fallback when the business profile name is blank.
    /// </summary>
    private readonly IOptions<ReceiptPrintOptions> _receipt;
    private readonly IClock _clock;
    private readonly ILogger<WebMenuSyncService> _log;

    /// <summary>Bulut en fazla bu kadar masa bağlantısı alır; fazlası yayınlanmaz.</summary>
    public const int MaxTableTokens = 600;

    public WebMenuSyncService(
        IUnitOfWork uow, IWebMenuSettingsRepository settings, IMenuPublicationRepository publications,
        IProductAvailabilityRepository availability, IBranchRepository branches, IBusinessProfileRepository profile,
        IProductRepository products, IMenuDesignRepository designs, IProductImageStore images,
        WebMenuImageCache imageCache, IWebMenuCloudClient client,
        IOptions<ReceiptPrintOptions> receipt, IClock clock, ILogger<WebMenuSyncService> log,
        IQrMenuTokenRepository qrTokens, ITableRepository tables)
    {
        _qrTokens = qrTokens;
        _tables = tables;
        _designs = designs;
        _uow = uow;
        _settings = settings;
        _publications = publications;
        _availability = availability;
        _branches = branches;
        _profile = profile;
        _products = products;
        _images = images;
        _imageCache = imageCache;
        _client = client;
        _receipt = receipt;
        _clock = clock;
        _log = log;
    }

    /// <summary>Değişmeyen yayının yeniden gönderilmeden önce beklediği en uzun süre.</summary>
    public static TimeSpan RefreshInterval { get; set; } = TimeSpan.FromHours(6);

    /// <summary>
    /// Stored as LastError with retry false whenever publishing or unpublishing is needed but the
    /// client has no credential.
    /// </summary>
    private const string NoCredential =
        "Web menü için çevrimiçi lisans anahtarı gerekli. Lisans ekranından anahtarla etkinleştirin.";

    /// <summary>
    /// Reads settings, profile and designs in one rollback-only transaction, builds the base view
    /// with ToView, then overlays the license, appearance, design list and guest flags with a
    /// with-expression.
    /// </summary>
    public async Task<WebMenuStatusView> GetStatusAsync(string baseUrl, CancellationToken ct)
    {
        var (row, fiscalName, designs) = await ReadAsync(async c =>
            {
                var r = await _settings.GetAsync(c).ConfigureAwait(false);
                var p = await _profile.GetAsync(c).ConfigureAwait(false);
                var drows = await _designs.ListAsync(c).ConfigureAwait(false);
                return (r, p?.Name, drows);
            }, ct).ConfigureAwait(false);
        var designView = designs
            .Select(d => new WebMenuDesignOption(d.Id, d.Name, d.Kind, d.HasLogo))
            .ToList();
        // A missing or unrecognised stored mode is shown as "default" rather than passed to the
        // UI.
        var mode = row?.AppearanceMode is { } m && WebMenuAppearanceModes.IsValid(m) ? m : "default";
        // The stored design id is matched against the list just read; a design deleted since it
        // was saved gives null here.
        var sel = row?.AppearanceDesignId is { } sid ? designView.FirstOrDefault(o => o.Id == sid) : null;
        // DesignMissing is true only when design mode is stored but its design is no longer in the
        // list, so the UI can report it.
        var appear = new WebMenuAppearanceView(
            mode, row?.AppearanceDesignId, sel?.Name,
            DesignMissing: mode == "design" && sel is null,
            Preset: row?.AppearancePreset, Accent: row?.AppearanceAccent,
            Gradient: row?.AppearanceGradient ?? false,
            WelcomeText: row?.WelcomeText, FooterNote: row?.FooterNote,
            HasLogo: row?.HasLogo ?? false, LogoVersion: row?.LogoVersion ?? 0);
        // The profile name is preferred and the receipt option is the fallback; each is trimmed
        // and a blank value counts as missing.
        return ToView(row, baseUrl, NullIfBlank(fiscalName) ?? NullIfBlank(_receipt.Value.BusinessName))
            with
        {
            // Reflects whether the client holds a credential at the time of the call, not any
            // stored value.
            LicenseReady = _client.HasCredential,
            Appearance = appear,
            Designs = designView,
            GuestOrders = row?.GuestOrdersEnabled ?? false,
            GuestCalls = row?.GuestCallsEnabled ?? false
        };
    }

    /// <summary>
    /// Ayarları tek işlemde kaydeder ve durumu "pending" ya da "off" olarak işaretler.
    /// Bulut yayını burada beklenmez; senkron döngüsü üstlenir.
    /// </summary>
    public async Task<Result<bool>> SaveAsync(
        bool enabled, string? slug, bool showPrices, Guid? branchId, Guid? userId, CancellationToken ct,
        WebMenuAppearanceInput? appearance = null, bool? guestOrders = null, bool? guestCalls = null)
    {
        // A blank slug becomes null, and any other slug is trimmed before validation and storage.
        slug = string.IsNullOrWhiteSpace(slug) ? null : slug.Trim();
        // A slug is checked whenever the menu is enabled or a slug is supplied, so the menu can be
        // turned off without one.
        if (slug is not null || enabled)
        {
            var slugErr = WebMenuSlug.Validate(slug);
            if (slugErr is not null) return Result.Failure<bool>(Error.Validation(slugErr));
        }

        // Appearance is validated before the transaction opens, so invalid input never touches the
        // database; a null result with no error leaves stored appearance fields unchanged.
        var look = NormalizeAppearance(appearance, out var lookErr);
        if (lookErr is not null) return Result.Failure<bool>(Error.Validation(lookErr));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var now = _clock.UtcNow;
            var row = await _settings.GetAsync(ct).ConfigureAwait(false);
            // Decides between insert and update at the end of the method.
            var isNew = row is null;
            row ??= new WebMenuSettingsRow { Id = Guid.NewGuid(), CreatedAtUtc = now, CreatedBy = userId };
            row.Enabled = enabled;
            row.Slug = slug;
            row.ShowPrices = showPrices;
            // A null guest flag keeps the stored value instead of resetting it.
            if (guestOrders.HasValue) row.GuestOrdersEnabled = guestOrders.Value;
            if (guestCalls.HasValue) row.GuestCallsEnabled = guestCalls.Value;
            if (look is not null)
            {
                // The design must still exist; DesignId is non-null here because
                // NormalizeAppearance rejects design mode without one. The rollback is needed
                // because the transaction is already open.
                if (look.Mode == "design" &&
                    await _designs.GetAsync(look.DesignId!.Value, ct).ConfigureAwait(false) is null)
                {
                    await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                    return Result.Failure<bool>(Error.Validation("Seçilen menü tasarımı bulunamadı."));
                }

                row.AppearanceMode = look.Mode;
                row.AppearanceDesignId = look.DesignId;
                row.AppearancePreset = look.Preset;
                row.AppearanceAccent = look.Accent;
                row.AppearanceGradient = look.Gradient ?? false;
                row.WelcomeText = look.WelcomeText;
                row.FooterNote = look.FooterNote;
            }
            // Boş ya da Guid.Empty şube verilirse kayıtlı şube korunur.
            if (branchId.HasValue && branchId.Value != Guid.Empty) row.BranchId = branchId;
            // Enabled gives "pending"; disabled but still published also gives "pending", so the
            // next cycle unpublishes; disabled and never published gives "off". Example: disabling
            // a menu last published under slug "cafe" yields "pending".
            row.LastStatus = enabled ? "pending" : (row.LastPublishedSlug is null ? "off" : "pending");
            // Any earlier error is cleared, since the saved settings have not yet been tried.
            row.LastError = null;
            row.UpdatedAtUtc = now;
            row.UpdatedBy = userId;
            if (isNew) await _settings.InsertAsync(row, ct).ConfigureAwait(false);
            else await _settings.UpdateSettingsAsync(row, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(true);
        }
        catch
        {
            // Rollback uses CancellationToken.None so a cancelled request still releases the
            // transaction before the exception is rethrown.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Bir senkron turu: web menü kapalıysa yayını kaldırır; açıksa menü değiştiyse ya da
    /// yenileme süresi dolduysa buluta yayınlar. Lisans yoksa denemez.
    /// </summary>
    public async Task<WebMenuCycleResult> RunCycleAsync(bool force, CancellationToken ct)
    {
        // With no settings row the result is "off", and nothing is written.
        var row = await ReadAsync(c => _settings.GetAsync(c), ct).ConfigureAwait(false);
        if (row is null) return new WebMenuCycleResult("off", false, false, null);

        if (!row.Enabled)
        {
            // Hiç yayınlanmadıysa yalnız durum etiketi "off" yapılır; yayındaysa buluttan kaldırılır.
            if (row.LastPublishedSlug is null)
            {
                // Writes only when the label differs, so idle cycles for a disabled menu cause no
                // database writes.
                if (row.LastStatus != "off")
                    await WriteStatusAsync(row, "off", null, ct).ConfigureAwait(false);
                return new WebMenuCycleResult("off", false, false, null);
            }
            // Unpublishing needs a credential; the missing one is recorded as a non-retryable
            // error.
            if (!_client.HasCredential)
                return await FailAsync(row, NoCredential, retry: false, ct).ConfigureAwait(false);
            try
            {
                await _client.UnpublishAsync(ct).ConfigureAwait(false);
            }
            catch (WebMenuCloudException ex) when (ex.Code != "kapali")
            {
                // Any cloud error other than code "kapali" becomes an error status, and
                // IsTransient decides whether it should be retried. Code "kapali" falls through
                // and is handled as a successful removal.
                return await FailAsync(row, WebMenuPublisher.Describe(ex), IsTransient(ex), ct).ConfigureAwait(false);
            }
            catch (WebMenuCloudException)
            {
                // Zaten kapalı sayıldı (yine de temizle).
            }

            _log.LogInformation("Web menü yayından kaldırıldı ({Slug}).", row.LastPublishedSlug);
            // Clearing the published slug sends later cycles for a disabled menu down the early
            // path above.
            row.LastPublishedSlug = null;
            row.LastPublishedHash = null;
            await WriteStatusAsync(row, "off", null, ct).ConfigureAwait(false);
            // The second flag is true only on the two paths that changed the cloud, this unpublish
            // and the publish below; the third carries the retry decision.
            return new WebMenuCycleResult("off", true, false, null);
        }

        // Publishing needs a valid stored slug; a failing slug is recorded as a non-retryable
        // error.
        var slugErr = WebMenuSlug.Validate(row.Slug);
        if (slugErr is not null) return await FailAsync(row, slugErr, retry: false, ct).ConfigureAwait(false);
        if (!_client.HasCredential)
            return await FailAsync(row, NoCredential, retry: false, ct).ConfigureAwait(false);

        var (snapshot, images, buildError, logo) = await BuildAsync(row, ct).ConfigureAwait(false);
        // Build errors (no branch, no published menu, no business name) need user action, so they
        // are not retried.
        if (buildError is not null) return await FailAsync(row, buildError, retry: false, ct).ConfigureAwait(false);
        var json = WebMenuSnapshotBuilder.Serialize(snapshot);
        // The hash of the serialized snapshot is what detects a changed menu between cycles.
        var hash = WebMenuSnapshotBuilder.Hash(json);
        var now = _clock.UtcNow;
        // Skipping needs all of these: not forced, last status "published", the same hash, the
        // same slug and a publish within RefreshInterval. Any other status, such as "error" or
        // "pending", republishes even when the hash is unchanged.
        if (!force && row.LastStatus == "published" &&
            row.LastPublishedHash == hash && row.LastPublishedSlug == row.Slug &&
            row.LastPublishedAtUtc is { } at && now - at < RefreshInterval)
        {
            return new WebMenuCycleResult("published", false, false, null);
        }

        // Committed before uploading, so the status view shows the upload in progress.
        await WriteStatusAsync(row, "publishing", null, ct).ConfigureAwait(false);
        WebMenuPublishOutcome outcome;
        try
        {
            // The image loader serves the in-memory logo bytes when the requested hash matches the
            // logo; every other image is read from the store by ReadImageAsync.
            outcome = await WebMenuPublisher.PublishAsync(_client, json, images,
                (img, c) => logo is { } l && img.Sha256 == l.Hash ? Task.FromResult(l.Data) : ReadImageAsync(img, c), ct)
                .ConfigureAwait(false);
        }
        catch (WebMenuCloudException ex)
        {
            _log.LogWarning("Web menü yayınlanamadı: {Code} ({Http}).", ex.Code, ex.Http);
            return await FailAsync(row, WebMenuPublisher.Describe(ex), IsTransient(ex), ct).ConfigureAwait(false);
        }

        _log.LogInformation("Web menü yayınlandı ({Slug}); {Uploaded} resim yüklendi, {Skipped} atlandı.",
            row.Slug, outcome.ImagesUploaded, outcome.ImagesSkipped);
        // A fresh timestamp taken after the upload, not the earlier now, so the refresh interval
        // counts from completion.
        row.LastPublishedAtUtc = _clock.UtcNow;
        row.LastPublishedSlug = row.Slug;
        row.LastPublishedHash = hash;
        await WriteStatusAsync(row, "published", null, ct).ConfigureAwait(false);
        return new WebMenuCycleResult("published", true, false, null);
    }

    /// <summary>
    /// Yayınlanmış menüden, ürün bilgilerinden ve görünüm ayarlarından bulut görüntüsünü ve
    /// yüklenecek resimleri hazırlar. Okunamayan ürün resmi atlanır; şube, yayınlanmış menü ya da
    /// işletme adı yoksa hata döner.
    /// </summary>
    internal async Task<(WebMenuSnapshot? Snapshot, IReadOnlyList<WebMenuImageRef> Images, string? Error, (string Hash, byte[] Data)? Logo)>
        BuildAsync(WebMenuSettingsRow row, CancellationToken ct)
    {
        // All reads share one rollback-only transaction; the delegate returns null only when no
        // branch can be found.
        var ctx = await ReadAsync(async c =>
        {
            // The stored branch is tried first; a missing id or a branch that no longer exists
            // falls back to the default branch.
            var branch = row.BranchId is { } bid
                ? await _branches.GetByIdAsync(bid, c).ConfigureAwait(false)
                : null;
            branch ??= await _branches.GetDefaultAsync(c).ConfigureAwait(false);
            if (branch is null) return null;
            var pub = await _publications.GetLatestAsync(branch.Id, c).ConfigureAwait(false);
            // Only the ids of products marked unavailable at this moment for this branch are kept.
            var unavailable = await _availability.ListActiveByBranchAsync(branch.Id, _clock.UtcNow, c)
                .ConfigureAwait(false);
            var prodRows = await _profile.GetAsync(c).ConfigureAwait(false);
            // Ürün Id → açıklama ve resim sürümü.
            var productFacts = (await _products.ListAsync(c).ConfigureAwait(false))
                .ToDictionary(p => p.Id, p => new ProductFacts(p.Description, p.ImageVersion));
            var appearance = await ReadAppearanceAsync(row, c).ConfigureAwait(false);
            // Misafir siparişi ya da garson çağrısı açıksa masa bağlantıları da menüye eklenir.
            var tokens = row.GuestOrdersEnabled || row.GuestCallsEnabled
                ? await ReadTableTokensAsync(branch.Id, c).ConfigureAwait(false)
                : null;
            return new SourceData(pub, unavailable.Select(x => x.ProductId).ToHashSet(),
                prodRows?.Name, branch.Name, productFacts, appearance, tokens);
        }, ct).ConfigureAwait(false);
        if (ctx is null) return (null, Array.Empty<WebMenuImageRef>(), "Şube bulunamadı.", null);
        var (publication, unavailableIds, profileName, branchName, products, resolvedAppearance, tableTokens) = ctx;
        if (publication is null)
            return (null, Array.Empty<WebMenuImageRef>(),
                "Yayınlanmış menü yok. Önce Yönetim > Menü ekranından menüyü yayınlayın.", null);

        // Same name fallback order as GetStatusAsync.
        var businessName = NullIfBlank(profileName) ?? NullIfBlank(_receipt.Value.BusinessName);
        if (businessName is null)
            return (null, Array.Empty<WebMenuImageRef>(),
                "İşletme adı boş. Yönetim > İşletme bilgileri ekranından işletme adını girin.", null);

        // Ürün Id → açıklama.
        var descriptions = new Dictionary<Guid, string>();
        // Resmi olmayan ya da okunamayan ürün resimsiz yayınlanır.
        var productImages = new Dictionary<Guid, string>(); // ürün Id → dedup anahtarı (SHA256)
        var refs = new List<WebMenuImageRef>();
        // Items in the unavailable set are passed to the guest menu builder together with the
        // published content.
        var menu = GuestMenuBuilder.Build(
            new PriceListHeader(businessName, branchName), publication.Version,
            publication.PublishedAtUtc, publication.ContentJson, unavailableIds);
        foreach (var item in menu.Categories.SelectMany(c => c.Items))
        {
            // Products missing from the product list get neither a description nor an image.
            if (!products.TryGetValue(item.Id, out var facts)) continue; // yok/silinmiş ürüne resim YOK
            if (!string.IsNullOrWhiteSpace(facts.Description)) descriptions[item.Id] = facts.Description;
            WebMenuImageRef? image = null;
            try
            {
                // Looked up by product id and image version; a null result means the product has
                // no usable image.
                image = await _imageCache.GetAsync(_images, item.Id, facts.ImageVersion, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Geçici kilit/erişim: bu ÜRÜN resimsiz; menü/ayar/QR yine de ayağa kalksın.
                _log.LogWarning("Ürün resmi okunamadı ({Product}): {Type}.", item.Id, ex.GetType().Name);
            }
            if (image is null) continue;
            productImages[item.Id] = image.Sha256;
            refs.Add(image);
        }

        // Slug is non-null here because RunCycleAsync validated it before calling.
        var snapshot = WebMenuSnapshotBuilder.Build(menu, new WebMenuBuildInput(row.Slug!, businessName, null,
            row.ShowPrices, descriptions, productImages, resolvedAppearance.Theme,
            tableTokens is null ? null : new WebMenuOrdering(
                row.GuestOrdersEnabled, row.GuestCallsEnabled, tableTokens)));

        // Temada logo varsa resim listesine eklenir.
        (string Hash, byte[] Data)? logo = null;
        var lt = resolvedAppearance.Theme?.Logo;
        var lr = resolvedAppearance.LogoRef;
        var ld = resolvedAppearance.LogoData;
        // The logo is uploaded only when the theme references it and both its reference and bytes
        // were loaded.
        if (lt is not null && lr is not null && ld is not null)
        {
            refs.Add(lr);
            logo = (lt, ld);
        }

        // Only images whose hashes the snapshot actually references are returned, compared
        // ordinally on the lowercase hex hashes.
        var used = WebMenuSnapshotBuilder.ImageHashes(snapshot).ToHashSet(StringComparer.Ordinal);
        return (snapshot, refs.Where(i => used.Contains(i.Sha256)).ToList(), null, logo);
    }

    /// <summary>
    /// Tasarım modu seçiliyse tema kayıtlı menü tasarımından (ve logosundan) üretilir; tasarım yoksa
    /// ya da başka bir mod seçiliyse ayarlardaki görünüm kullanılır.
    /// </summary>
    private async Task<ResolvedAppearance> ReadAppearanceAsync(WebMenuSettingsRow row, CancellationToken ct)
    {
        // Any mode other than "design", or design mode without an id, uses the settings look; a
        // design deleted since saving also falls back to it below.
        if (row.AppearanceMode != "design" || row.AppearanceDesignId is not { } designId)
            return await ReadSettingsLookAsync(row, ct).ConfigureAwait(false);

        var design = await _designs.GetAsync(designId, ct).ConfigureAwait(false);
        if (design is null) return await ReadSettingsLookAsync(row, ct).ConfigureAwait(false);

        (string? Hash, WebMenuImageRef? Ref, byte[]? Bytes) logo = (null, null, null);
        if (design.HasLogo)
        {
            var l = await _designs.GetLogoAsync(designId, ct).ConfigureAwait(false);
            // The logo is kept only if its content type is allowed and its size is between 1 byte
            // and MaxImageBytes; otherwise the design is themed without it.
            if (l is not null && WebMenuImageCache.IsAllowedType(l.ContentType) &&
                l.Data.Length is > 0 and <= WebMenuLimits.MaxImageBytes)
            {
                // Lowercase hex SHA-256 of the bytes serves as the theme's logo key and the upload
                // key, matching the comparison in the publish image loader.
                var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(l.Data)).ToLowerInvariant();
                // The design id fills the reference's first field, which product images use for
                // the product id.
                logo = (sha, new WebMenuImageRef(designId, sha, l.ContentType, l.Data.Length), l.Data);
            }
        }

        var theme = WebMenuThemeBuilder.FromDesign(design.DocumentJson, logo.Hash, row.AppearanceGradient);
        // Logo reference and bytes are returned only when the built theme kept a logo.
        return theme.Logo is null ? new ResolvedAppearance(theme, null, null) : new ResolvedAppearance(theme, logo.Ref, logo.Bytes);
    }

    /// <summary>Ayarlardaki görünüm: hazır tema seçiliyse tema renkleri, ayrıca kayıtlı logo ve metinler.</summary>
    private async Task<ResolvedAppearance> ReadSettingsLookAsync(WebMenuSettingsRow row, CancellationToken ct)
    {
        // Preset name, accent and gradient apply only in preset mode; in other modes the stored
        // logo and texts are still used.
        var isPreset = row.AppearanceMode == "preset";

        // Logo yalnız izinli türde ve en çok 400 KB ise kullanılır; aksi halde menü logosuz yayınlanır.
        string? logoHash = null;
        WebMenuImageRef? logoRef = null;
        byte[]? logoData = null;
        if (row.HasLogo)
        {
            var l = await _settings.GetLogoAsync(ct).ConfigureAwait(false);
            if (l is not null && WebMenuImageCache.IsAllowedType(l.ContentType) &&
                l.Data.Length is > 0 and <= WebMenuLimits.MaxImageBytes)
            {
                logoHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(l.Data)).ToLowerInvariant();
                // The settings row id fills the reference's first field here.
                logoRef = new WebMenuImageRef(row.Id, logoHash, l.ContentType, l.Data.Length);
                logoData = l.Data;
            }
        }

        // Welcome text is clipped to 80 characters and the footer note to 300 before theming.
        var welcome = WebMenuThemeBuilder.Clip(row.WelcomeText, 80);
        var footer = WebMenuThemeBuilder.Clip(row.FooterNote, 300);
        // With nothing to show, no theme is produced at all and the snapshot carries a null theme.
        if (!isPreset && logoHash is null && welcome is null && footer is null)
            return new ResolvedAppearance(null, null, null);

        var theme = WebMenuThemeBuilder.FromPreset(isPreset ? row.AppearancePreset : null,
            isPreset ? row.AppearanceAccent : null, isPreset && row.AppearanceGradient, welcome, footer, logoHash);
        return logoHash is null ? new ResolvedAppearance(theme, null, null) : new ResolvedAppearance(theme, logoRef, logoData);
    }

    /// <summary>Görünüm girdisini doğrular ve temizler; geçersizse null döner ve hata iletisi verir.</summary>
    public static WebMenuAppearanceInput? NormalizeAppearance(WebMenuAppearanceInput? input, out string? error)
    {
        // Null input gives null with no error, which SaveAsync treats as leaving the stored
        // appearance unchanged.
        error = null;
        if (input is null) return null;
        // A blank mode means "default"; any other value is trimmed and must be a known mode.
        var mode = string.IsNullOrWhiteSpace(input.Mode) ? "default" : input.Mode!.Trim();
        if (!WebMenuAppearanceModes.IsValid(mode)) { error = "Görünüm türü geçersiz."; return null; }

        string? accent = null;
        if (!string.IsNullOrWhiteSpace(input.Accent))
        {
            // Color returns null for values it cannot accept, which is reported as an error.
            accent = WebMenuThemeBuilder.Color(input.Accent);
            if (accent is null) { error = "Vurgu rengi #rrggbb biçiminde olmalı."; return null; }
        }
        var preset = string.IsNullOrWhiteSpace(input.Preset) ? null : input.Preset!.Trim();
        // An unknown preset is an error only in preset mode; in other modes it is dropped.
        if (preset is not null && !WebMenuThemeBuilder.Presets.Contains(preset))
        {
            if (mode == "preset") { error = "Hazır tema geçersiz."; return null; }
            preset = null; // diğer modlarda geçersiz hazır tema yok sayılır
        }
        if (mode == "preset" && preset is null)
        {
            error = "Hazır tema seçin.";
            return null;
        }

        // Guid.Empty counts as no design selected.
        var designId = input.DesignId is { } did && did != Guid.Empty ? did : (Guid?)null;
        if (mode == "design" && designId is null) { error = "Menü tasarımı seçin."; return null; }

        // Each CleanFreeText call reports through the shared error variable, so it is checked
        // before the next call overwrites it.
        var welcome = WebMenuThemeBuilder.CleanFreeText(input.WelcomeText, 200, "Karşılama yazısı", out error);
        if (error is not null) return null;
        var footer = WebMenuThemeBuilder.CleanFreeText(input.FooterNote, 300, "Alt not", out error);
        if (error is not null) return null;
        // Returns a cleaned copy with the trimmed mode and preset, and a null gradient stored as
        // false.
        return new WebMenuAppearanceInput(mode, designId, preset, accent,
            input.Gradient ?? false, welcome, footer);
    }

    /// <summary>
    /// Builds the table name and token-hash pairs that guest ordering or calls add to the snapshot.
    /// </summary>
    private async Task<IReadOnlyList<WebMenuTable>> ReadTableTokensAsync(Guid branchId, CancellationToken ct)
    {
        var tokens = await _qrTokens.ListByBranchAsync(branchId, ct).ConfigureAwait(false);
        // Only tables of this branch are kept; a blank name falls back to "Masa " plus the trimmed
        // code, e.g. code " 12 " gives "Masa 12", and a table with neither name nor code maps to
        // null.
        var tableNames = (await _tables.ListAsync(ct).ConfigureAwait(false))
            .Where(t => t.BranchId == branchId)
            .ToDictionary(t => t.Id,
                t => !string.IsNullOrWhiteSpace(t.Name) ? t.Name.Trim()
                    : string.IsNullOrWhiteSpace(t.Code) ? null : "Masa " + t.Code.Trim());
        var list = new List<WebMenuTable>();
        var seen = new HashSet<string>(StringComparer.Ordinal); // aynı token iki kez eklenmez
        // Tokens without a table are ignored and the newest come first, so when there are more
        // than MaxTableTokens the oldest are left out.
        foreach (var t in tokens.Where(t => t.TableId.HasValue).OrderByDescending(t => t.CreatedAtUtc))
        {
            if (list.Count >= MaxTableTokens) break;
            // Skips tokens whose table belongs to another branch, no longer exists or has no
            // displayable name.
            if (!tableNames.TryGetValue(t.TableId!.Value, out var name) || name is null) continue;
            var hash = t.TokenHash.ToLowerInvariant();
            // Hashes are lowercased and must be exactly 64 characters; a hash already added, even
            // with different letter case, is skipped.
            if (hash.Length != 64 || !seen.Add(hash)) continue;
            // Names longer than 60 characters are cut to their first 60.
            list.Add(new WebMenuTable(name.Length <= 60 ? name : name[..60], hash));
        }
        return list;
    }

    /// <summary>
    /// Returns null when the store cannot open the image or it exceeds the size limit, forgetting
    /// the cache entry in both cases.
    /// </summary>
    private async Task<byte[]?> ReadImageAsync(WebMenuImageRef image, CancellationToken ct)
    {
        var open = await _images.OpenAsync(image.ProductId, ct).ConfigureAwait(false);
        if (open is not { } opened) { _imageCache.Forget(image.ProductId); return null; }
        var stream = opened.Item1;
        // The opened stream is disposed when the method returns, on every path.
        await using var _ = stream;
        // 400 KB'tan büyük dosya yüklenmez.
        if (stream.Length > WebMenuLimits.MaxImageBytes) { _imageCache.Forget(image.ProductId); return null; }
        // The stream length is already bounded by the check above, so the int cast cannot
        // overflow; it only sizes the buffer.
        await using var ms = new MemoryStream((int)stream.Length);
        await stream.CopyToAsync(ms, ct).ConfigureAwait(false);
        return ms.ToArray();
    }

    /// <summary>
    /// Server errors, no HTTP status (0), timeouts (408) and rate limits (429) count as transient.
    /// Example: 503 and 0 give true, 404 gives false.
    /// </summary>
    private static bool IsTransient(WebMenuCloudException ex)
        => ex.Http >= 500 || ex.Http == 0 || ex.Http == 408 || ex.Http == 429;

    /// <summary>
    /// Records the message as an "error" status and returns a result carrying the same message and
    /// retry decision.
    /// </summary>
    private async Task<WebMenuCycleResult> FailAsync(WebMenuSettingsRow row, string message, bool retry, CancellationToken ct)
    {
        await WriteStatusAsync(row, "error", message, ct).ConfigureAwait(false);
        return new WebMenuCycleResult("error", false, retry, message);
    }

    /// <summary>Yalnız durum alanlarını kısa bir işlemde yazar.</summary>
    private async Task WriteStatusAsync(WebMenuSettingsRow row, string state, string? error, CancellationToken ct)
    {
        row.LastStatus = state;
        // Long messages are truncated, e.g. a 750-character error is stored as its first 500
        // characters.
        row.LastError = error is { Length: > 500 } ? error[..500] : error;
        // Set on every status write, including "off" and "published", so it marks the latest cycle
        // that changed the status.
        row.LastAttemptAtUtc = _clock.UtcNow;
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            await _settings.UpdateStatusAsync(row, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Always rolls back, even after success, since the work only reads; the rollback uses
    /// CancellationToken.None so cancellation cannot leave the transaction open.
    /// </summary>
    private async Task<T> ReadAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken ct)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try { return await work(ct).ConfigureAwait(false); }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
    }

    public static WebMenuStatusView ToView(WebMenuSettingsRow? row, string baseUrl, string? businessName)
    {
        // A trailing slash is trimmed so the paths appended below never produce a double slash.
        var baseTrimmed = baseUrl.TrimEnd('/');
        var slug = row?.Slug;
        var published = row?.LastPublishedSlug;
        // Public and embed URLs exist only while enabled with a slug; e.g. slug "kahve" gives the
        // base plus "/menu/kahve", and the same plus "/gomulu" for embedding.
        var active = row is { Enabled: true } ? slug : null;
        return new WebMenuStatusView(
            Enabled: row?.Enabled ?? false,
            Slug: slug,
            ShowPrices: row?.ShowPrices ?? true,
            BaseUrl: baseTrimmed,
            PublicUrl: active is null ? null : baseTrimmed + "/menu/" + active,
            EmbedUrl: active is null ? null : baseTrimmed + "/menu/" + active + "/gomulu",
            State: row?.LastStatus ?? "off",
            LastPublishedAtUtc: Utc(published is null ? null : row!.LastPublishedAtUtc),
            LastAttemptAtUtc: Utc(row?.LastAttemptAtUtc),
            LastError: row?.LastError,
            LicenseReady: false, // GetStatusAsync doldurur
            BusinessName: businessName,
            Appearance: null,
            Designs: null,
            GuestOrders: false,
            GuestCalls: false);
    }

    /// <summary>Zamanı UTC olarak işaretler; JSON'da yerel saat sanılmasın.</summary>
    private static DateTime? Utc(DateTime? v) => v is null ? null : DateTime.SpecifyKind(v.Value, DateTimeKind.Utc);

    /// <summary>
    /// Trims non-blank input and turns whitespace-only or null input into null.
    /// </summary>
    private static string? NullIfBlank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>Ürünün menüde kullanılan açıklaması ve resim sürümü.</summary>
    private sealed record ProductFacts(string? Description, int ImageVersion);

    /// <summary>
    /// Carries everything read inside BuildAsync's transaction out of it, so the snapshot is built
    /// after the rollback.
    /// </summary>
    private sealed record SourceData(
        MenuPublication? Publication, HashSet<Guid> Unavailable, string? ProfileName,
        string? BranchName, Dictionary<Guid, ProductFacts> Products, ResolvedAppearance Appearance,
        IReadOnlyList<WebMenuTable>? TableTokens);

    /// <summary>
    /// BuildAsync uploads a logo only when the theme's logo, LogoRef and LogoData are all present.
    /// </summary>
    private sealed record ResolvedAppearance(
        WebMenuTheme? Theme, WebMenuImageRef? LogoRef, byte[]? LogoData);
}
