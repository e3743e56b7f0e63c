/*
 * Decides which preparation station each sale item goes to within one branch. ResolveAsync loads
 * one routing snapshot for the distinct product ids. It builds in-memory lookups of active
 * stations, products, categories and rules from that snapshot, then routes every item with no
 * further repository calls. A non-blank forced code other than main sends every item to a single
 * station. Otherwise ResolveStation tries a product rule, then walks up the category chain, then
 * falls back to the branch default or to a virtual main station that exists only in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Sales;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Kitchen;

/// <summary>Yönlendirilmiş sipariş kalemi: hangi kalem hangi istasyona düştü.</summary>
public sealed record RoutedKitchenItem(SaleItem Item, KitchenStation Station);

/// <summary>Hazırlık istasyonu belirleyicisi. Her çağrı güncel repository görünüşünü okur.</summary>
public sealed class KitchenRouter
{
    private readonly IKitchenRoutingRepository _routing;
    private readonly ILogger<KitchenRouter> _logger;

    public KitchenRouter(IKitchenRoutingRepository routing, ILogger<KitchenRouter> logger)
    {
        _routing = routing;
        _logger = logger;
    }

    /// <summary>
    /// Forced geçerliyse ID/kategori eşleşmesine bakılmaksızın bütün satırlar aynı istasyonda toplanır.
    /// Aksi hâlde öncelik <c>ürün kuralı → en yakın kategori kuralı → şube varsayılanı → main</c>.
    /// </summary>
    public async Task<IReadOnlyList<RoutedKitchenItem>> ResolveAsync(
        Guid branchId,
        IReadOnlyList<SaleItem> items,
        string? forcedStation,
        CancellationToken ct = default)
    {
        // An empty item list returns an empty result before the snapshot is loaded, so no
        // repository call is made.
        if (items.Count == 0) return Array.Empty<RoutedKitchenItem>();

        // Distinct sends each product id once; three lines of the same product request one id.
        KitchenRoutingSnapshot snapshot = await _routing.LoadSnapshotAsync(
            branchId,
            items.Select(i => i.ProductId).Distinct().ToArray(),
            ct).ConfigureAwait(false);

        // Inactive and deleted stations are dropped here, so rules that point at them count as
        // unmatched in ResolveStation. ToDictionary throws if two stations share an id.
        var stationsById = snapshot.Stations
            .Where(s => s.IsActive && !s.IsDeleted)
            .ToDictionary(s => s.Id);

        // Codes match case-insensitively. When two active stations share a code, such as bar and
        // BAR, the one with the lowest SortOrder is kept. Stations with blank codes are left out
        // and cannot be forced.
        var stationsByCode = stationsById.Values
            .Where(s => !string.IsNullOrWhiteSpace(s.Code))
            .GroupBy(s => s.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(s => s.SortOrder).First(),
                StringComparer.OrdinalIgnoreCase);

        // Eski şube verisinde birden çok default varsa deterministik tek istasyon seçilir.
        KitchenStation? defaultStation = stationsById.Values
            .Where(s => s.IsDefault)
            .OrderBy(s => s.SortOrder)
            .ThenBy(s => s.Name)
            .FirstOrDefault();

        // With no active default station, a virtual main station named Mutfak takes its place and
        // a warning is logged once per call.
        if (defaultStation == null)
        {
            defaultStation = VirtualMainStation();
            _logger.LogWarning("Şubede varsayılan hazırlık istasyonu yok; main sanal istasyonu kullanılacak.");
        }

        // Tüm girdi okumaları bitti; yönlendirme adımında DB'ye dokunulmuyor.
        var products = snapshot.Products.ToDictionary(p => p.Id);
        var categories = snapshot.Categories.ToDictionary(c => c.Id);
        // ToDictionary throws on a duplicate key, so each product and each category can have only
        // one rule. A rule that has both ids set appears in both maps.
        var productRules = snapshot.Rules.Where(r => r.ProductId.HasValue).ToDictionary(r => r.ProductId!.Value);
        var categoryRules = snapshot.Rules.Where(r => r.CategoryId.HasValue).ToDictionary(r => r.CategoryId!.Value);

        // Null, blank or main means no forcing. Any other value is trimmed and looked up by code.
        // An unknown code such as grill yields a virtual station whose code and name are both
        // grill, so items are still routed.
        KitchenStation? forced = string.IsNullOrWhiteSpace(forcedStation) ||
            forcedStation.Equals("main", StringComparison.OrdinalIgnoreCase)
                ? null
                : stationsByCode.TryGetValue(forcedStation.Trim(), out KitchenStation? byCode)
                    ? byCode
                    : VirtualStation(forcedStation.Trim());

        var result = new List<RoutedKitchenItem>(items.Count);
        foreach (SaleItem item in items)
        {
            // A forced station skips ResolveStation entirely, even for products that have their
            // own rules.
            KitchenStation station = forced ?? ResolveStation(
                item,
                products,
                categories,
                productRules,
                categoryRules,
                stationsById,
                defaultStation);
            result.Add(new RoutedKitchenItem(item, station));

            // Only unforced items that end up on the default station are logged, with one
            // information entry per item. The comparison is by Id against the same defaultStation
            // instance, so it also covers the virtual main station.
            if (forced == null && station.Id == defaultStation.Id)
            {
                // Yapılandırmadaki bir hata gerçek üretimi bloklamaz; varsayılan istasyon
                // kullanılır ve her atama günlüğünde görülen bilgi seviyesiyle bırakılır.
                _logger.LogInformation(
                    "{ProductName} ürünü {StationName} hazırlık istasyonuna yönlendirildi.",
                    item.ProductNameSnapshot,
                    station.Name);
            }
        }

        return result;
    }

    private KitchenStation ResolveStation(
        SaleItem item,
        IReadOnlyDictionary<Guid, Domain.Catalog.Product> products,
        IReadOnlyDictionary<Guid, Domain.Catalog.Category> categories,
        IReadOnlyDictionary<Guid, KitchenRoutingRule> productRules,
        IReadOnlyDictionary<Guid, KitchenRoutingRule> categoryRules,
        IReadOnlyDictionary<Guid, KitchenStation> activeStations,
        KitchenStation defaultStation)
    {
        // A product rule wins only if its station is among the active ones; otherwise resolution
        // goes on to the category chain.
        if (productRules.TryGetValue(item.ProductId, out KitchenRoutingRule? productRule) &&
            activeStations.TryGetValue(productRule.StationId, out KitchenStation? productStation))
        {
            return productStation;
        }

        // Döngü savunması hatalı veriyi sonsuz okumadan ele alır.
        if (products.TryGetValue(item.ProductId, out Domain.Catalog.Product? product) &&
            product.CategoryId is Guid categoryId)
        {
            var seen = new HashSet<Guid>();
            // Walks from the product's category up through ParentId and returns the first category
            // whose rule points at an active station. The seen set ends the walk on a cycle: for A
            // → B → A it checks A and B, then Add(A) returns false and the default is used. A
            // category missing from the snapshot also ends the walk.
            while (categories.TryGetValue(categoryId, out Domain.Catalog.Category? category) && seen.Add(categoryId))
            {
                if (categoryRules.TryGetValue(categoryId, out KitchenRoutingRule? categoryRule) &&
                    activeStations.TryGetValue(categoryRule.StationId, out KitchenStation? categoryStation))
                {
                    return categoryStation;
                }

                if (category.ParentId is not Guid parentId) break;
                categoryId = parentId;
            }
        }

        // Reached when the product has no usable rule, is missing from the snapshot, has no
        // category, or has no category rule anywhere up its chain.
        return defaultStation;
    }

    private static KitchenStation VirtualMainStation() => VirtualStation("main", "Mutfak");

    /// <summary>
    /// Virtual stations are always active and marked default, and sort last with int.MaxValue; the
    /// name falls back to the code.
    /// </summary>
    private static KitchenStation VirtualStation(string code, string? name = null)
    {
        return new KitchenStation
        {
            Code = code,
            Name = name ?? code,
            IsActive = true,
            IsDefault = true,
            SortOrder = int.MaxValue
        };
    }
}
