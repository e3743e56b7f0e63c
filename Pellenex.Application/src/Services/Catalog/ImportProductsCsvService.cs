/*
 * Imports products from CSV text, matching each row to an existing product by exact SKU and
 * sending it through UpsertProductService, so each good row is saved on its own while bad rows are
 * counted and reported. ExecuteAsync parses the text and rejects the whole file when it exceeds
 * the row cap or lacks the SKU, Ad or Fiyat columns. It then loads one read-only snapshot of
 * products, categories, units, taxes, barcodes and branch stock levels before walking the rows.
 * Each row's cells are found through a header-alias map, validated, resolved to category, unit and
 * tax ids, and merged with the existing product's values where a cell is blank. Categories named
 * in the file but not yet present are created on the fly and appended to the shared list, so later
 * rows reuse them.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Shared;
using Pellenex.Shared.Results;
using Unit = Pellenex.Domain.Catalog.Unit;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

/// <summary>Ürünler SKU'dan eşlenir. 2000 satır tavanı, başarılı satırlar kalır, hatalı satırlar raporlanır.</summary>
public sealed class ImportProductsCsvService
{
    /// <summary>
    /// Checked before the snapshot is loaded; a larger file is rejected whole, with every row
    /// counted as failed and no upsert made.
    /// </summary>
    private const int MaxRows = 2000;

    private readonly IUnitOfWork _uow;
    private readonly IProductRepository _products;
    private readonly ICategoryRepository _categories;
    private readonly IUnitRepository _units;
    private readonly ITaxRepository _taxes;
    private readonly IBarcodeRepository _barcodes;
    private readonly IStockLevelRepository _stock;
    private readonly IWarehouseRepository _warehouses;
    /// <summary>
    /// Its BranchId narrows the snapshot's stock levels to the current branch.
    /// </summary>
    private readonly IPosSession _session;
    private readonly UpsertProductService _upsert;
    private readonly CreateCategoryService _createCategory;
    private readonly ILogger<ImportProductsCsvService> _logger;

    public ImportProductsCsvService(
        IUnitOfWork uow,
        IProductRepository products,
        ICategoryRepository categories,
        IUnitRepository units,
        ITaxRepository taxes,
        IBarcodeRepository barcodes,
        IStockLevelRepository stock,
        IWarehouseRepository warehouses,
        IPosSession session,
        UpsertProductService upsert,
        CreateCategoryService createCategory,
        ILogger<ImportProductsCsvService> logger)
    {
        _uow = uow;
        _products = products;
        _categories = categories;
        _units = units;
        _taxes = taxes;
        _barcodes = barcodes;
        _stock = stock;
        _warehouses = warehouses;
        _session = session;
        _upsert = upsert;
        _createCategory = createCategory;
        _logger = logger;
    }

    /// <summary>
    /// Returns counts of rows read, created, updated and failed, plus at most 50 errors; content is
    /// read as a header row followed by data rows. Failures found before the row loop are reported
    /// as a single error against row 1.
    /// </summary>
    public async Task<ProductCsvImportResult> ExecuteAsync(string content, CancellationToken ct = default)
    {
        CsvDocument document;
        try
        {
            document = CsvParser.Parse(content);
        }
        catch (FormatException exception)
        {
            // A parse failure leaves no rows to count, so the result reports zero rows and one
            // failure.
            return new ProductCsvImportResult(0, 0, 0, 1, new[]
            {
                new ProductCsvImportError(1, string.Empty, exception.Message)
            });
        }

        if (document.Rows.Count > MaxRows)
        {
            return new ProductCsvImportResult(document.Rows.Count, 0, 0, document.Rows.Count,
                new[] { new ProductCsvImportError(1, string.Empty, $"Tek seferde en fazla {MaxRows} satır") });
        }

        // Positions are keyed by canonical Turkish names, so the checks below work whichever alias
        // the file used as its header.
        Dictionary<string, int> columns = BuildColumns(document.Headers);
        string[] missing = new[] { "SKU", "Ad", "Fiyat" }
            .Where(name => !columns.ContainsKey(name))
            .ToArray();
        if (missing.Length > 0)
        {
            return new ProductCsvImportResult(document.Rows.Count, 0, 0, document.Rows.Count,
                new[] { new ProductCsvImportError(1, string.Empty, $"Zorunlu kolon eksik: {string.Join(", ", missing)}") });
        }

        // Loaded once for the whole import; its products and barcodes are not refreshed after
        // upserts, so every row is matched against the state from before the import.
        ImportSnapshot snapshot = await LoadSnapshotAsync(ct).ConfigureAwait(false);
        // Copied into a mutable list because ResolveCategoryAsync appends the categories it
        // creates, letting later rows find them.
        List<Category> categories = snapshot.Categories.ToList();
        // Names of categories created during this run, compared with the same Turkish case rules
        // as the category lookup.
        HashSet<string> createdCategoryNames = new(TrComparer);
        HashSet<string> seenSkus = new(StringComparer.Ordinal);
        List<ProductCsvImportError> errors = new();
        int failed = 0, created = 0, updated = 0;

        for (int index = 0; index < document.Rows.Count; index++)
        {
            IReadOnlyList<string> row = document.Rows[index];
            // Example: the first data row has index 0 and is reported as row 2.
            int excelRow = index + 2; // başlık + 1 tabanlı
            // Read outside the try so the error entry can carry the SKU even when a later check
            // fails; it is empty when the cell is missing.
            string sku = Value(row, columns, "SKU").Trim();
            try
            {
                if (string.IsNullOrWhiteSpace(sku))
                {
                    throw new ImportRowException("SKU zorunlu");
                }

                // The SKU is recorded before the remaining checks, so a repeated SKU is rejected
                // even when its first row failed.
                if (!seenSkus.Add(sku))
                {
                    throw new ImportRowException("yinelenen SKU");
                }

                // The misc product is refused both by this SKU text and, further down, by its
                // well-known id.
                if (string.Equals(sku, "MUHTELIF", StringComparison.Ordinal))
                {
                    throw new ImportRowException("Muhtelif ürünü içe aktarılamaz");
                }

                string name = Value(row, columns, "Ad").Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new ImportRowException("Ad zorunlu");
                }

                if (!TryParseNumber(Value(row, columns, "Fiyat").Trim(), out decimal price))
                {
                    throw new ImportRowException("Fiyat sayı olmalı");
                }

                // Exact, case-sensitive SKU match; null means the row creates a new product.
                Product? existing = snapshot.Products.FirstOrDefault(p => p.Sku == sku);
                if (existing?.Id == WellKnownIds.MiscProduct)
                {
                    throw new ImportRowException("Muhtelif ürünü içe aktarılamaz");
                }

                // A blank Kategori, Birim or KDV cell keeps the existing product's value; for a
                // new product a blank category stays null, the unit falls back to a default and
                // the tax to the 0.20 rate. A unit or tax that cannot be resolved comes back as
                // Guid.Empty.
                Guid? categoryId = await ResolveCategoryAsync(Value(row, columns, "Kategori"), existing?.CategoryId, categories,
                    createdCategoryNames, ct).ConfigureAwait(false);
                Guid unitId = ResolveUnit(Value(row, columns, "Birim"), existing?.UnitId, snapshot.Units);
                Guid taxId = ResolveTax(Value(row, columns, "KDV"), existing?.TaxId, snapshot.Taxes);
                if (unitId == Guid.Empty)
                {
                    throw new ImportRowException("Birim bulunamadı");
                }

                if (taxId == Guid.Empty)
                {
                    throw new ImportRowException("KDV bulunamadı");
                }

                string barcodesText = Value(row, columns, "Barkodlar");
                // A blank cell keeps the product's current barcodes, or none for a new product;
                // otherwise the cell's list replaces them. Example: "111 | 222||" becomes ["111",
                // "222"].
                string?[] barcodes = string.IsNullOrWhiteSpace(barcodesText)
                    ? existing == null
                        ? Array.Empty<string?>()
                        : snapshot.Barcodes.Where(b => b.ProductId == existing.Id).Select(b => b.Code).ToArray()
                    : barcodesText.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                // When the cell is blank, the reorder level stored for this product in the
                // branch's default warehouse is reused, or null when none is stored.
                decimal? reorderLevel = null;
                string reorderText = Value(row, columns, "Kritik Stok").Trim();
                if (!string.IsNullOrWhiteSpace(reorderText))
                {
                    if (!TryParseNumber(reorderText, out decimal parsed))
                    {
                        throw new ImportRowException("Kritik stok sayı olmalı");
                    }

                    reorderLevel = parsed;
                }
                else if (existing is not null)
                {
                    reorderLevel = snapshot.StockLevels.FirstOrDefault(x => x.ProductId == existing.Id)?.ReorderLevel;
                }
                
                // "Başlangıç Stok" — İlk sayım / opening balance için. Boşsa dokunma.
                decimal? initialStock = null;
                // Parsed and checked for every row, but passed to the upsert only for new
                // products.
                string initialText = Value(row, columns, "Başlangıç Stok").Trim();
                if (!string.IsNullOrWhiteSpace(initialText))
                {
                    if (!TryParseNumber(initialText, out decimal parsedInitial))
                    {
                        throw new ImportRowException("Başlangıç stok sayı olmalı");
                    }
                    initialStock = parsedInitial;
                }

                // "Alış Fiyatı" — Son alış. Boşsa dokunma.
                decimal? lastPurchasePrice = null;
                string purchaseText = Value(row, columns, "Alış Fiyatı").Trim();
                if (!string.IsNullOrWhiteSpace(purchaseText))
                {
                    if (!TryParseNumber(purchaseText, out decimal parsedPurchase))
                    {
                        throw new ImportRowException("Alış fiyatı sayı olmalı");
                    }
                    // A negative purchase price fails the row; zero is accepted.
                    if (parsedPurchase < 0)
                    {
                        throw new ImportRowException("Alış fiyatı negatif olamaz");
                    }
                    lastPurchasePrice = parsedPurchase;
                }

                // Starts from the existing flag, or true for a new product, and is replaced only
                // by a recognised value; an unrecognised value fails the row.
                bool isActive = existing?.IsActive ?? true;
                string activeText = Value(row, columns, "Aktif").Trim();
                if (!string.IsNullOrWhiteSpace(activeText)
                    && !TryParseBoolean(activeText, out isActive))
                {
                    throw new ImportRowException("Aktif değeri Evet/Hayır olmalı");
                }

                // Null means the cell was blank, and the upsert then receives the existing
                // product's flag, or null for a new product.
                bool? isWeighted = null;
                string weightedText = Value(row, columns, "Tartılı").Trim();
                if (!string.IsNullOrWhiteSpace(weightedText))
                {
                    if (!TryParseBoolean(weightedText, out bool parsedWeighted))
                    {
                        throw new ImportRowException("Tartılı değeri Evet/Hayır olmalı");
                    }

                    isWeighted = parsedWeighted;
                }

                string? pluCode = null;
                string pluText = Value(row, columns, "PLU").Trim();
                if (!string.IsNullOrWhiteSpace(pluText))
                {
                    // Exactly five ASCII digits; since the code stays a string, leading zeros such
                    // as in "00123" are kept.
                    if (pluText.Length != 5 || !pluText.All(char.IsAsciiDigit))
                    {
                        throw new ImportRowException("PLU 5 haneli rakam olmalı");
                    }

                    pluCode = pluText;
                }

                // Description, fixed-price flag and panel have no CSV column and are copied from
                // the existing product or defaulted for a new one; manufacturer code and brand are
                // sent as null when their cells are blank.
                UpsertProductInput input = new(
                    existing?.Id,
                    name,
                    sku,
                    existing?.Description,
                    categoryId,
                    unitId,
                    taxId,
                    isActive,
                    price,
                    existing is null ? initialStock : null,
                    barcodes,
                    IsFixedPrice: existing?.IsFixedPrice ?? false,
                    ReorderLevel: reorderLevel,
                    PluCode: pluCode ?? existing?.PluCode,
                    IsWeighted: isWeighted ?? existing?.IsWeighted,
                    PanelId: existing?.PanelId,
                    PurchasePrice: lastPurchasePrice,
                    ManufacturerCode: NullIfBlank(Value(row, columns, "Üretici Kodu")),
                    Brand: NullIfBlank(Value(row, columns, "Marka"))
                );

                // Each row is upserted on its own, and nothing here undoes earlier rows when a
                // later row fails.
                Result<Guid> result = await _upsert.ExecuteAsync(input, ct).ConfigureAwait(false);
                if (result.IsFailure)
                {
                    throw new ImportRowException(result.Error.Message);
                }

                // Created versus updated is decided by the snapshot lookup, not by the upsert
                // result.
                if (existing is null)
                {
                    created++;
                }
                else
                {
                    updated++;
                }
            }
            catch (ImportRowException exception)
            {
                // Expected validation failures are reported with their message unchanged.
                failed++;
                AddError(errors, excelRow, sku, exception.Message);
            }
            catch (Exception exception)
            {
                // Anything else is logged with the row number and reported with a prefix, and the
                // loop goes on to the next row.
                failed++;
                _logger.LogError(exception, "CSV ürün satırı işlenemedi: {Row}", excelRow);
                AddError(errors, excelRow, sku, $"Beklenmeyen hata: {exception.Message}");
            }
        }

        // Each row ends in exactly one of created, updated or failed, so these three add up to the
        // row count.
        return new ProductCsvImportResult(document.Rows.Count, created, updated, failed, errors);
    }

    /// <summary>
    /// Reads everything the row loop needs inside one ReadCommitted transaction and rolls it back
    /// in finally on every path, since nothing is written in it.
    /// </summary>
    private async Task<ImportSnapshot> LoadSnapshotAsync(CancellationToken ct)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The default warehouse decides which stock levels are kept; with no default warehouse
            // the snapshot holds none and blank reorder cells give null.
            Warehouse? warehouse = await _warehouses.GetDefaultAsync(ct).ConfigureAwait(false);
            IReadOnlyList<StockLevel> levels = await _stock.ListAsync(ct).ConfigureAwait(false);
            return new ImportSnapshot(
                await _products.ListAsync(ct).ConfigureAwait(false),
                await _categories.ListAsync(ct).ConfigureAwait(false),
                await _units.ListAsync(ct).ConfigureAwait(false),
                await _taxes.ListAsync(ct).ConfigureAwait(false),
                await _barcodes.ListAsync(ct).ConfigureAwait(false),
                warehouse is null
                    ? Array.Empty<StockLevel>()
                    : levels.Where(x => x.BranchId == _session.BranchId && x.WarehouseId == warehouse.Id).ToArray());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Turns a category cell into an id, creating the category when no existing name matches under
    /// Turkish case-insensitive comparison, so "İÇECEK" matches "içecek".
    /// </summary>
    private async Task<Guid?> ResolveCategoryAsync(
        string value,
        Guid? current,
        List<Category> categories,
        HashSet<string> createdNames,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return current;
        }

        Category? existing = categories.FirstOrDefault(c => TrComparer.Equals(c.Name, value.Trim()));
        if (existing is not null)
        {
            return existing.Id;
        }

        // Reached only when the name is recorded as created yet absent from the list; it is looked
        // up again instead of being created a second time.
        if (!createdNames.Add(value.Trim()))
        {
            return categories.FirstOrDefault(c => TrComparer.Equals(c.Name, value.Trim()))?.Id;
        }

        // A failed creation throws ImportRowException, so the row fails rather than importing
        // without a category.
        Result<Category> created = await _createCategory.ExecuteAsync(value.Trim(), 0, ct).ConfigureAwait(false);
        if (created.IsFailure)
        {
            // Başarısız ad → bir sonraki deneme yeniden oluşturmayı dener.
            createdNames.Remove(value.Trim());
            throw new ImportRowException(created.Error.Message);
        }

        // Appended so later rows with the same name match in the first lookup.
        categories.Add(created.Value);
        return created.Value.Id;
    }

    /// <summary>
    /// A blank cell keeps the current unit; otherwise, or for a new product, the value is matched
    /// case-insensitively on code or name. An unmatched value, blank included, falls back to the
    /// unit called "adet", then to the first unit, and gives Guid.Empty only when the list is
    /// empty.
    /// </summary>
    private static Guid ResolveUnit(string value, Guid? current, IReadOnlyList<Unit> units)
    {
        if (string.IsNullOrWhiteSpace(value) && current is not null)
        {
            return current.Value;
        }

        Unit? match = units.FirstOrDefault(u => string.Equals(u.Code, value.Trim(), StringComparison.OrdinalIgnoreCase)
                                                || string.Equals(u.Name, value.Trim(), StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            return match.Id;
        }

        Unit? defaultUnit = units.FirstOrDefault(u => string.Equals(u.Code, "adet", StringComparison.OrdinalIgnoreCase)
                                                       || string.Equals(u.Name, "adet", StringComparison.OrdinalIgnoreCase));
        return defaultUnit?.Id ?? units.FirstOrDefault()?.Id ?? Guid.Empty;
    }

    /// <summary>
    /// Blank keeps the current tax or, for a new product, picks the tax whose rate is within 0.0001
    /// of 0.20. Otherwise the value is tried as a code or name first, then as a percentage.
    /// </summary>
    private static Guid ResolveTax(string value, Guid? current, IReadOnlyList<Tax> taxes)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return current ?? taxes.FirstOrDefault(t => Math.Abs(t.Rate - 0.20m) < 0.0001m)?.Id ?? Guid.Empty;
        }

        string raw = value.Trim();
        Tax? byCodeOrName = taxes.FirstOrDefault(t => string.Equals(t.Code, raw, StringComparison.OrdinalIgnoreCase)
                                                      || string.Equals(t.Name, raw, StringComparison.OrdinalIgnoreCase));
        if (byCodeOrName is not null)
        {
            return byCodeOrName.Id;
        }

        // Strips "%" and a "KDV-" prefix before reading a number, so "%20" and "KDV-20" both
        // become 20.
        raw = raw.Replace("%", string.Empty, StringComparison.OrdinalIgnoreCase);
        if (raw.StartsWith("KDV-", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw[4..];
        }

        if (TryParseNumber(raw, out decimal number))
        {
            // A value written with a separator and below 1 is read as a fraction: "0,18" parses to
            // 0.18 and is scaled to 18, while "18" stays 18; each rate times 100 is then compared
            // with it.
            decimal percent = (raw.Contains(',') || raw.Contains('.')) && number < 1m
                ? number * 100m
                : number;
            Tax? byPercent = taxes.FirstOrDefault(t => Math.Abs(t.Rate * 100m - percent) < 0.0001m);
            if (byPercent is not null)
            {
                return byPercent.Id;
            }
        }

        return Guid.Empty;
    }

    /// <summary>
    /// Maps each canonical column name to the position of the first header equal to one of its
    /// aliases after trimming, ignoring case; a key with no matching header is left out of the map.
    /// </summary>
    private static Dictionary<string, int> BuildColumns(IReadOnlyList<string> headers)
    {
        Dictionary<string, string[]> aliases = new(StringComparer.OrdinalIgnoreCase)
        {
            ["SKU"] = new[] { "sku" },
            ["Ad"] = new[] { "ad", "name", "ürün adı", "ürün" },
            ["Fiyat"] = new[] { "fiyat", "price" },
            ["Kategori"] = new[] { "kategori", "category" },
            ["Birim"] = new[] { "birim", "unit" },
            ["KDV"] = new[] { "kdv", "kdv kodu", "tax", "tax code" },
            ["Barkodlar"] = new[] { "barkodlar", "barcodes", "barcode" },
            ["Kritik Stok"] = new[] { "kritik stok", "reorder level", "kritik" },
            ["Başlangıç Stok"] = new[] { "başlangıç stok", "baslangic stok", "initial stock", "stock quantity", "mevcut stok" },
            ["Aktif"] = new[] { "aktif", "active", "isactive" },
            ["Alış Fiyatı"] = new[] { "alış fiyatı", "alis fiyati", "purchase price", "last purchase price", "alış" },
            ["Tartılı"] = new[] { "tartılı", "tartili", "weighted", "is weighted" },
            ["PLU"] = new[] { "plu", "plu kodu", "plu code" },
            ["Üretici Kodu"] = new[] { "üretici kodu", "uretici kodu", "üretici", "parça kodu", "parca kodu", "manufacturer code", "mpn" },
            ["Marka"] = new[] { "marka", "brand" }
        };

        Dictionary<string, int> columns = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string[]> pair in aliases)
        {
            // When nothing matches, FirstOrDefault on the tuple gives index 0, so 0 alone cannot
            // tell a match at the first column from no match.
            int index = headers
                .Select((header, i) => (header, i))
                .FirstOrDefault(x => pair.Value.Any(alias => string.Equals(x.header.Trim(), alias, StringComparison.OrdinalIgnoreCase))).i;
            // A zero index is kept only when the first header really matches an alias: a file
            // whose first header is "sku" maps SKU to 0, while a file with no SKU header leaves
            // SKU out.
            if (index > 0
                || (headers.Count > 0 && pair.Value.Any(alias => string.Equals(headers[0].Trim(), alias, StringComparison.OrdinalIgnoreCase))))
            {
                columns[pair.Key] = index;
            }
        }

        return columns;
    }

    private sealed record ImportSnapshot(
        IReadOnlyList<Product> Products,
        IReadOnlyList<Category> Categories,
        IReadOnlyList<Unit> Units,
        IReadOnlyList<Tax> Taxes,
        IReadOnlyList<Barcode> Barcodes,
        IReadOnlyList<StockLevel> StockLevels);

    private static string? NullIfBlank(string text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Gives an empty string when the column is absent or the row is shorter than the header, so
    /// such cells read as blank and fall back like empty ones.
    /// </summary>
    private static string Value(IReadOnlyList<string> row, IReadOnlyDictionary<string, int> columns, string key) =>
        columns.TryGetValue(key, out int index) && index < row.Count ? row[index] : string.Empty;

    /// <summary>
    /// Only the first 50 errors are kept, while the failed count in ExecuteAsync still includes
    /// every failed row.
    /// </summary>
    private static void AddError(List<ProductCsvImportError> errors, int row, string sku, string message)
    {
        if (errors.Count < 50)
        {
            errors.Add(new ProductCsvImportError(row, sku, message));
        }
    }

    /// <summary>
    /// Accepts what bool.TryParse accepts, plus Evet, Yes and 1 as true and Hayır, Hayir, No and 0
    /// as false; result is false whenever parsing fails.
    /// </summary>
    private static bool TryParseBoolean(string value, out bool result)
    {
        if (bool.TryParse(value, out result))
        {
            return true;
        }

        if (value.Equals("Evet", StringComparison.OrdinalIgnoreCase)
            || value.Equals("1", StringComparison.Ordinal)
            || value.Equals("Yes", StringComparison.OrdinalIgnoreCase))
        {
            result = true;
            return true;
        }

        if (value.Equals("Hayır", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Hayir", StringComparison.OrdinalIgnoreCase)
            || value.Equals("0", StringComparison.Ordinal)
            || value.Equals("No", StringComparison.OrdinalIgnoreCase))
        {
            result = false;
            return true;
        }

        result = false;
        return false;
    }

    /// <summary>
    /// Guesses the decimal separator: when both ',' and '.' appear, the later one is the decimal
    /// point and the other is dropped as grouping, so "1.234,56" and "1,234.56" both give 1234.56.
    /// </summary>
    private static bool TryParseNumber(string text, out decimal value)
    {
        // Spaces go first, so "1 250,00" is read as 1250.00.
        text = text.Trim().Replace(" ", string.Empty);
        if (text.Contains(',') && text.Contains('.'))
        {
            text = text.LastIndexOf(',') > text.LastIndexOf('.')
                ? text.Replace(".", string.Empty).Replace(',', '.')
                : text.Replace(",", string.Empty);
            return decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        // A lone comma is read with Turkish formatting, where it is the decimal separator: "12,5"
        // gives 12.5.
        if (text.Contains(',') && decimal.TryParse(text, System.Globalization.NumberStyles.Number, TrCulture, out value))
        {
            return true;
        }

        // A lone dot is read as an invariant decimal point, so "1.234" gives 1.234, not 1234.
        if (text.Contains('.') && decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        // Plain digits, and text the tries above rejected, get one more pass in each culture.
        return decimal.TryParse(text, System.Globalization.NumberStyles.Number, TrCulture, out value)
               || decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    private static readonly System.Globalization.CultureInfo TrCulture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Must stay below TrCulture: static field initializers run in text order, and this one reads
    /// TrCulture.
    /// </summary>
    private static readonly StringComparer TrComparer = StringComparer.Create(TrCulture, ignoreCase: true);

    /// <summary>
    /// Marks expected row failures whose message goes straight into the error report; any other
    /// exception counts as unexpected and is logged.
    /// </summary>
    private sealed class ImportRowException : Exception
    {
        public ImportRowException(string message) : base(message)
        {
        }
    }
}
