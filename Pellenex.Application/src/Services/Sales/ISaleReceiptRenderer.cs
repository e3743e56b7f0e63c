namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Sale aggregate'tan türetilmiş, baskı-hazır kalem düzeyi veri.
/// </summary>
public sealed record ReceiptItemLine(
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineTotal,
    decimal TaxRate,
    decimal LineDiscount = 0m,
    bool IsComplimentary = false,
    IReadOnlyList<ReceiptModifierLine>? Modifiers = null,
    // Birim kodu (kg/lt/m/paket/...). Null/boş ⇒ "adet".
    string? UnitCode = null,
    // Satırın stok kodu.
    string? Sku = null,
    // Sistem ücreti türü; null değilse satır bir sistem ücretidir.
    string? SystemKind = null,
    // Combo ürünün başlık satırı.
    bool IsComboHeader = false,
    // Combo ürünün bileşen satırı.
    bool IsComboComponent = false)
{
    /// <summary>
    /// Only null marks an ordinary item. An empty or whitespace SystemKind still makes the line a
    /// system charge, unlike UnitCode, whose blank values fall back to "adet".
    /// </summary>
    public bool IsSystemCharge => SystemKind is not null;

    /// <summary>
    /// Birim kodu dolu ve "adet" dışındaysa true.
    /// </summary>
    public bool HasNonPieceUnit => !string.IsNullOrWhiteSpace(UnitCode) &&
                                   !string.Equals(UnitCode!.Trim(), "adet", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// One option chosen from a modifier group, attached to an item line through its Modifiers list.
/// </summary>
public sealed record ReceiptModifierLine(
    string GroupName,
    string OptionName,
    decimal PriceDelta);

public sealed record ReceiptDiscountLine(
    string Kind,
    string? Label,
    decimal Amount,
    int? Points = null);

public sealed record ReceiptTaxLine(
    decimal Rate,
    decimal Base,
    decimal Tax);

public sealed record ReceiptPaymentLine(string Method, decimal Amount);
