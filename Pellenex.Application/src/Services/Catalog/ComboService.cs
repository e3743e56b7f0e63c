/*
 * Reads and replaces the combo definitions attached to a product: groups of selectable component
 * products, each option carrying an extra price. ListCombosService loads groups, then their
 * options, then every referenced product name, and nests them into one ComboDto per owning
 * product. SetComboService validates input without touching storage, then in one transaction
 * checks the product and each option product, soft-deletes the product's existing groups and
 * options, inserts the new ones and commits. DeleteComboService reuses SetComboService with an
 * empty group list, which removes the combo and inserts nothing.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

/// <summary>Bir ürünün aldığı kombo tanım görünümü.</summary>
public sealed record ComboDto(Guid ProductId, string ProductName, IReadOnlyList<ComboGroupDto> Groups);

/// <summary>
/// Kombo tanımlarını listeler — tüm ürünler ya da tek ürün. Pasif ürünlerin
/// komboları da döner (mobil pasif ürünü zaten listelemiyor).
/// </summary>
public sealed class ListCombosService
{
    private readonly IUnitOfWork uow;
    private readonly IComboGroupRepository groups;
    private readonly IComboOptionRepository options;
    private readonly IProductRepository products;

    public ListCombosService(
        IUnitOfWork uow,
        IComboGroupRepository groups,
        IComboOptionRepository options,
        IProductRepository products)
    {
        this.uow = uow;
        this.groups = groups;
        this.options = options;
        this.products = products;
    }

    /// <summary>
    /// With activeOnly, inactive groups and options are filtered out, but an active group whose
    /// options are all inactive still appears with an empty option list.
    /// </summary>
    public async Task<Result<IReadOnlyList<ComboDto>>> ExecuteAsync(bool activeOnly, CancellationToken ct = default)
    {
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var all = await BuildAsync(activeOnly, onlyProduct: null, ct).ConfigureAwait(false);
            return Result.Success(all);
        }
        finally
        {
            // The transaction only wraps reads, so it is always ended by rollback, whether
            // BuildAsync returned or threw; nothing is committed.
            await uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task<Result<ComboDto>> GetAsync(Guid productId, CancellationToken ct = default)
    {
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Inactive groups and options are included here, so NotFound comes only when the
            // product has no groups at all.
            var all = await BuildAsync(activeOnly: false, onlyProduct: productId, ct).ConfigureAwait(false);
            return all.Count == 0
                ? Result.Failure<ComboDto>(Error.NotFound("Kombo"))
                : Result.Success(all[0]);
        }
        finally
        {
            await uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    private async Task<IReadOnlyList<ComboDto>> BuildAsync(
        bool activeOnly, Guid? onlyProduct, CancellationToken ct)
    {
        // With a product id only that product's groups are fetched, otherwise all groups; options
        // are then fetched only for the groups that survived the filter.
        var selectedGroups = (onlyProduct is { } pid
                ? await groups.ListByProductIdsAsync(new[] { pid }, ct).ConfigureAwait(false)
                : await groups.ListAsync(ct).ConfigureAwait(false))
            .Where(g => !activeOnly || g.IsActive)
            .ToList();
        var selectedOptions = (await options.ListByGroupIdsAsync(
                selectedGroups.Select(g => g.Id).ToList(), ct).ConfigureAwait(false))
            .Where(o => !activeOnly || o.IsActive)
            .ToList();

        // Bileşen ürün adları
        var names = new Dictionary<Guid, string>();
        // Group owners and option products are merged and de-duplicated, so each product is
        // fetched once and every key the projection below reads from names is present.
        foreach (var productId in selectedGroups.Select(g => g.ProductId).Concat(selectedOptions.Select(o => o.ProductId)).Distinct())
        {
            var p = await products.GetByIdAsync(productId, ct).ConfigureAwait(false);
            // A product that no longer resolves is shown as "?" instead of failing the listing.
            names[productId] = p?.Name ?? "?";
        }

        // One ComboDto per owning product, in the order products first appear among the groups;
        // groups sort by SortOrder then Name, options by SortOrder only.
        return selectedGroups
            .GroupBy(g => g.ProductId)
            .Select(pg => new ComboDto(
                pg.Key,
                names[pg.Key],
                pg.OrderBy(g => g.SortOrder).ThenBy(g => g.Name)
                  .Select(g => new ComboGroupDto(
                      g.Id, g.Name, g.MinSelect, g.MaxSelect, g.SortOrder, g.IsActive,
                      selectedOptions.Where(o => o.GroupId == g.Id)
                          .OrderBy(o => o.SortOrder)
                          .Select(o => new ComboOptionDto(
                              o.Id, o.ProductId, names[o.ProductId],
                              o.ExtraPrice, o.IsDefault, o.SortOrder, o.IsActive))
                          .ToList()))
                  .ToList()))
            .ToList();
    }
}

/// <summary>
/// Kombo tanımını DEĞİŞTİRİR — tam değiştir: operatör yalnız EKRANDAKİ kombo
/// ürünleri için "Kaydet"e basar; o ürünün (varsa yalnız) pasif kalmış eski
/// grup/seçenekleri de temizlenir (uçuk kalmasın). Boş grup listesi gönderilirse
/// kombo silinir. Kombo olan başka bir ürün bileşen olarak seçilemez (derinlik 1).
/// </summary>
public sealed class SetComboService
{
    private readonly IUnitOfWork uow;
    private readonly IProductRepository products;
    private readonly IComboGroupRepository groups;
    private readonly IComboOptionRepository options;
    private readonly ILogger<SetComboService> logger;

    public SetComboService(
        IUnitOfWork uow,
        IProductRepository products,
        IComboGroupRepository groups,
        IComboOptionRepository options,
        ILogger<SetComboService> logger)
    {
        this.uow = uow;
        this.products = products;
        this.groups = groups;
        this.options = options;
        this.logger = logger;
    }

    /// <summary>
    /// Validation runs before the transaction opens, so rejected input never begins one; success
    /// returns the product id.
    /// </summary>
    public async Task<Result<Guid>> ExecuteAsync(
        Guid productId, IReadOnlyList<ComboGroupInput> input, CancellationToken ct = default)
    {
        // An empty list is valid and means the combo is removed.
        if (input is null)
            return Result.Failure<Guid>(Error.Validation("Grup listesi zorunlu."));

        var validation = Validate(productId, input);
        if (validation is not null)
            return Result.Failure<Guid>(validation);

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try {
        var product = await products.GetByIdAsync(productId, ct).ConfigureAwait(false);
        if (product is null)
        {
            // Early exits roll back themselves before returning, since the catch below only
            // handles exceptions.
            await uow.RollbackAsync(ct).ConfigureAwait(false);
            return Result.Failure<Guid>(Error.NotFound("Ürün"));
        }

        var optionProductIds = input
            .SelectMany(g => g.Options)
            .Select(o => o.ProductId)
            .Distinct()
            .ToList();

        // Any group owned by an option product means that product is already a combo, so it is
        // rejected as a component, keeping combos one level deep.
        var comboComponentProducts = await groups.ListByProductIdsAsync(optionProductIds, ct).ConfigureAwait(false);
        if (comboComponentProducts.Count > 0)
        {
            await uow.RollbackAsync(ct).ConfigureAwait(false);
            return Result.Failure<Guid>(Error.Validation(
                "Kombo bileşeni başka bir kombo olamaz."));
        }

        // Each option product must exist and have no SystemKind; one failure rolls back the whole
        // save.
        foreach (var optProductId in optionProductIds)
        {
            var p = await products.GetByIdAsync(optProductId, ct).ConfigureAwait(false);
            if (p is null || p.SystemKind is not null) // sipariş dışı ürün kombo seçeneği olamaz
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(Error.Validation("Seçeneklerden biri bulunamadı."));
            }
        }

        // Tam değiştir: bu ürünün eski (pasif kalmış olabilecek) grup/seçenekleri
        // temizlenir; ekrandakiler baştan kurulur.
        var existing = await groups.ListByProductIdsAsync(new[] { productId }, ct).ConfigureAwait(false);
        var existingOptions = await options.ListByGroupIdsAsync(
            existing.Select(g => g.Id).ToList(), ct).ConfigureAwait(false);
        // Options are soft-deleted before their groups; afterwards the product holds exactly the
        // submitted groups, inactive ones included.
        foreach (var o in existingOptions)
            await options.SoftDeleteAsync(o.Id, ct).ConfigureAwait(false);
        foreach (var g in existing)
            await groups.SoftDeleteAsync(g.Id, ct).ConfigureAwait(false);

        foreach (var g in input)
        {
            // Names are stored trimmed, matching how Validate measured length and uniqueness.
            var group = new ComboGroup
            {
                ProductId = productId,
                Name = g.Name.Trim(),
                MinSelect = g.MinSelect,
                MaxSelect = g.MaxSelect,
                SortOrder = g.SortOrder,
                IsActive = g.IsActive
            };
            await groups.InsertAsync(group, ct).ConfigureAwait(false);

            foreach (var o in g.Options)
            {
                // group.Id is read after InsertAsync, so each option links to the group row just
                // written.
                await options.InsertAsync(new ComboOption
                {
                    GroupId = group.Id,
                    ProductId = o.ProductId,
                    ExtraPrice = o.ExtraPrice,
                    IsDefault = o.IsDefault,
                    SortOrder = o.SortOrder,
                    IsActive = o.IsActive
                }, ct).ConfigureAwait(false);
            }
        }

        // Reached only when every check passed; the deletions and inserts become visible together.
        await uow.CommitAsync(ct).ConfigureAwait(false);
        return Result.Success(productId);
        } catch (Exception ex) {
            // Any exception, a cancellation or a failed commit included, rolls back, is logged
            // with the product id and becomes a generic Unexpected failure instead of propagating.
            await uow.RollbackAsync(ct).ConfigureAwait(false);
            logger.LogError(ex, "Kombo tanımı kaydedilemedi: {ProductId}", productId);
            return Result.Failure<Guid>(Error.Unexpected("Kombo tanımı kaydedilemedi. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>
    /// Returns the first problem found, or null. For example MinSelect 2, MaxSelect 3 with three
    /// options of which two are active passes; with one active option it fails the last check.
    /// </summary>
    internal static Error? Validate(Guid productId, IReadOnlyList<ComboGroupInput> input)
    {
        foreach (var g in input)
        {
            if (string.IsNullOrWhiteSpace(g.Name) || g.Name.Trim().Length > 80)
                return Error.Validation("Grup adı zorunlu (en fazla 80 karakter).");
            // MinSelect 0 is allowed, MaxSelect must be at least 1 and not below MinSelect: 0..1
            // passes, 2..1 fails.
            if (g.MinSelect < 0 || g.MaxSelect < 1 || g.MaxSelect < g.MinSelect)
                return Error.Validation($"'{g.Name}' için seçim aralığı geçersiz.");
            if (g.Options is null || g.Options.Count == 0)
                return Error.Validation($"'{g.Name}' grubunda en az bir seçenek olmalı.");
            if (g.Options.Any(o => o.ProductId == productId))
                return Error.Validation("Kombo kendi bileşeni olamaz.");
            // 1.25 passes, while 1.255 differs from its value rounded to two places and fails.
            if (g.Options.Any(o => o.ExtraPrice < 0 || decimal.Round(o.ExtraPrice, 2) != o.ExtraPrice))
                return Error.Validation("Ek ücret negatif olamaz ve en fazla iki ondalık içerebilir.");
            // Validate is pure (endpoint-testable) — aynı ürün iki kez seçenek
            // olursa min-seçilebilir sayısı şişer ve min > max kilidi.
            if (g.Options.Select(o => o.ProductId).Distinct().Count() != g.Options.Count)
                return Error.Validation($"'{g.Name}' grubunda aynı ürün iki kez seçenek olamaz.");
            // min en fazla aktif seçenek sayısı olabilir yoksa müşteri o grubu asla
            // tamamlayamaz ve sipariş kilitlenir.
            if (g.MinSelect > g.Options.Count(o => o.IsActive))
                return Error.Validation($"'{g.Name}' için en az seçim sayısı aktif seçenek sayısını aşıyor.");
        }
        // Names compare trimmed and case-insensitively, so "Drinks" and " drinks" collide; an
        // empty input passes because both counts are 0.
        if (input.Select(g => g.Name.Trim().ToLowerInvariant()).Distinct().Count() != input.Count)
            return Error.Validation("Grup adları farklı olmalı.");
        return null;
    }
}

/// <summary>Kombo kaldırır — aynı sihirbaz, boş tanım (kombo artık kombo değildir).</summary>
public sealed class DeleteComboService
{
    private readonly SetComboService set;
    public DeleteComboService(SetComboService set) => this.set = set;

    /// <summary>
    /// The empty array passes Validate and leaves no option products to check, so SetComboService
    /// only soft-deletes the existing groups and options; a missing product still yields NotFound.
    /// </summary>
    public async Task<Result<Guid>> ExecuteAsync(Guid productId, CancellationToken ct = default)
        => await set.ExecuteAsync(productId, Array.Empty<ComboGroupInput>(), ct).ConfigureAwait(false);
}
