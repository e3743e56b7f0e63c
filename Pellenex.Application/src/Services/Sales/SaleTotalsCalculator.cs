using Pellenex.Domain.Catalog;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Satış kalem/belge toplamlarını <b>tek</b> yerden hesaplar. Hesap
/// INKLUSİF/EXKLUSİF
/// ayrımını korur — toplama her zaman TaxAmount katılarak yapılır, hiçbir
/// yerde taban fiyatla vergi toplanmaz.
///
/// Ayrım (InclusiveTax) kalemin KENDI anlık snapshot'ı olan
/// <see cref="SaleItem.TaxInclusive"/> üzerinden yapılır.
///
/// Aritmetik ayrıntı: vergi = toplam - toplam / (1 + oran).
///   EXKLUSİF: brüt = Round(birim fiyat * adet * (1 + oran)).
///   INKLUSİF: brüt = Round(birim fiyat * adet).
/// Kalem toplamı = brüt - satır iskontosu.
/// </summary>
public static class SaleTotalsCalculator
{
    /// <summary>
    /// Sepet satırından kalıcı satır türünü oluşturur.
    /// </summary>
    public static SaleItem BuildLine(CartLineDto dto, int lineNumber,
        decimal taxRate, bool taxInclusive)
    {
        // Satır notu kırpılır; en fazla 200 karakter olabilir.
        var note = string.IsNullOrWhiteSpace(dto.Note) ? (string?)null : dto.Note.Trim();
        if (note?.Length > 200)
            throw new ArgumentOutOfRangeException(nameof(dto.Note),
                "Kalem notu en fazla 200 karakter olabilir.");

        var gross = GrossTotal(dto, taxRate, taxInclusive);
        var lineDiscount = SaleMoney.Round(dto.LineDiscount);
        // A discount equal to gross is allowed; complimentary lines rely on it for a zero total.
        if (lineDiscount < 0 || lineDiscount > gross)
            throw new ArgumentOutOfRangeException(nameof(dto.LineDiscount),
                "Satır iskontosu satır brüt tutarı aralığında olmalı.");

        decimal lineTotal, tax;
        if (taxInclusive)
        {
            // INKLUSİF: toplam = brüt - iskonto; vergi toplam üzerinden ayrıştırılır.
            lineTotal = gross - lineDiscount;
            // gross and lineDiscount are already rounded, so lineTotal needs no further rounding.
            tax = SaleMoney.Round(lineTotal - lineTotal / (1 + taxRate));
        }
        else
        {
            // EXKLUSİF: brüt vergiyi zaten içerir; toplam = Round(brüt - iskonto).
            var net = SaleMoney.Round(gross - lineDiscount);
            // Gross already holds the tax, so the inclusive formula applies here too: net 118 at
            // rate 0.18 gives 118 - 100 = 18.
            tax = SaleMoney.Round(net - net / (1 + taxRate));
            lineTotal = net;
        }

        return new SaleItem
        {
            ProductId = dto.ProductId,
            UnitId = dto.UnitId,
            TaxId = dto.TaxId,
            ProductNameSnapshot = dto.ProductName,
            Quantity = dto.Quantity,
            UnitPrice = dto.UnitPrice,
            LineDiscount = lineDiscount,
            TaxRate = taxRate,
            TaxAmount = tax,
            TaxInclusive = taxInclusive,
            LineTotal = lineTotal,
            LineNumber = lineNumber,
            Note = note,
        };
    }

    /// <summary>
    /// Sepet iskontosunu satır iskontolarına brüt tutarlarıyla oransal dağıtır. Bir satırın
    /// boşluğunu (brüt - mevcut satır iskontosu) aşan pay diğer satırlara aktarılır; son
    /// satır kalanı alır.
    /// </summary>
    public static IReadOnlyList<CartLineDto> DistributeCartDiscount(
        IReadOnlyList<CartLineDto> lines, decimal cartDiscount,
        IReadOnlyDictionary<Guid, Tax>? taxesById = null)
    {
        cartDiscount = SaleMoney.Round(cartDiscount);
        if (cartDiscount < 0)
            throw new ArgumentOutOfRangeException(nameof(cartDiscount));
        // An empty list or a zero discount returns an unchanged copy, so callers always get a new
        // list.
        if (lines.Count == 0 || cartDiscount == 0)
            return lines.ToList();

        // Without taxesById, or for an unknown tax id, weights and room use the pre-tax amount.
        // For tax-exclusive lines that room is smaller than the gross BuildLine later checks
        // against.
        var grosses = lines.Select(l => GrossTotal(l, taxesById)).ToArray();
        var available = lines
            .Select((l, i) => Math.Max(0m, grosses[i] - SaleMoney.Round(l.LineDiscount)))
            .ToArray();
        var totalGross = grosses.Sum();
        // Checked against the room left after existing line discounts, not totalGross, so no
        // line's discount can pass its gross.
        if (cartDiscount > available.Sum())
            throw new ArgumentOutOfRangeException(nameof(cartDiscount),
                "Sepet iskontosu sepet brüt tutarını aşamaz.");

        var extras = new decimal[lines.Count];
        var remaining = cartDiscount;
        for (var i = 0; i < lines.Count; i++)
        {
            // The last line takes whatever is left, still capped by its room, so earlier rounding
            // differences land there. Example: 10.00 over grosses 30 and 70 gives 3.00, then 7.00.
            var raw = i == lines.Count - 1
                ? remaining // sondaki satır kalanı alır.
                : SaleMoney.Round(cartDiscount * grosses[i] / totalGross);
            extras[i] = Math.Min(remaining, Math.Min(available[i], raw));
            remaining = SaleMoney.Round(remaining - extras[i]);
        }

        // İlk turdan kalan tutar, boşluğu olan satırlara dağıtılır.
        for (var i = 0; i < lines.Count && remaining > 0; i++)
        {
            var free = SaleMoney.Round(available[i] - extras[i]);
            if (free <= 0)
                continue;
            var add = Math.Min(free, remaining);
            extras[i] = SaleMoney.Round(extras[i] + add);
            remaining = SaleMoney.Round(remaining - add);
        }
        if (remaining != 0)
            throw new ArgumentOutOfRangeException(nameof(cartDiscount),
                "Sepet iskontosu kullanılabilir headroom'u aşamaz.");

        var result = new List<CartLineDto>(lines.Count);
        for (var i = 0; i < lines.Count; i++)
        {
            var extra = extras[i];
            result.Add(lines[i] with
            {
                LineDiscount = SaleMoney.Round(lines[i].LineDiscount + extra),
            });
        }
        return result;
    }

    /// <summary>
    /// Bir kalemin brüt tutarı: birim fiyat * adet; EXKLUSİF vergide vergi de eklenir.
    /// </summary>
    public static decimal GrossTotal(CartLineDto dto, decimal taxRate, bool taxInclusive)
    {
        // This is rounded before tax is added, so an exclusive gross is rounded twice.
        var line = SaleMoney.Round(dto.UnitPrice * dto.Quantity);
        return !taxInclusive
            ? SaleMoney.Round(line * (1 + taxRate))
            : line;
    }

    private static decimal GrossTotal(CartLineDto dto, IReadOnlyDictionary<Guid, Tax>? taxesById)
    {
        if (taxesById is not null && taxesById.TryGetValue(dto.TaxId, out var tax))
            return GrossTotal(dto, tax.Rate, tax.IsInclusive);

        // Unresolved tax ids fall back to the plain line amount.
        return SaleMoney.Round(dto.UnitPrice * dto.Quantity);
    }

    /// <summary>Kalem tutarlarından belge toplamları: (SubTotal matrahı, TaxTotal, GrandTotal).</summary>
    public static (decimal Subtotal, decimal TaxTotal, decimal Grand) Totals(
        IEnumerable<SaleItem> items)
    {
        var grand = items.Sum(i => i.LineTotal);
        var tax = items.Sum(i => i.TaxAmount);
        // Subtotal is grand minus tax because every LineTotal carries its tax in both modes.
        return (grand - tax, tax, grand);
    }

    /// <summary>
    /// Kalemin adedini değiştirir ve toplamlarını <b>komple kalemden yeniden hesaplar</b>;
    /// satır iskontosu yeni adede oranla ölçeklenir.
    /// <c>complimentary = true</c> verilirse kalem <b>ikram</b> olur: brüt tutarın
    /// TAMAMI kalem iskontosu olarak uygulanır ve kalem toplamı 0 olur.
    /// </summary>
    public static void RecalculateLine(SaleItem item, decimal quantity,
        bool complimentary)
    {
        // The existing discount scales with the new quantity, e.g. 6.00 over 3 becomes 2.00 for 1.
        // A zero item.Quantity makes this decimal division throw DivideByZeroException.
        var discount = SaleMoney.Round(item.LineDiscount * quantity / item.Quantity);
        var dto = new CartLineDto(item.ProductId, item.UnitId, item.TaxId,
            item.ProductNameSnapshot, item.UnitPrice, quantity, discount, item.Note);
        if (complimentary)
            // İkram kalemi TÜM brüt tutarı kadar iskonto alır ( Net = 0 ).
            dto = dto with
            {
                LineDiscount = GrossTotal(dto, item.TaxRate, item.TaxInclusive),
            };
        // Item fields are written only after BuildLine succeeds, so an out-of-range discount
        // leaves the item unchanged.
        var recalc = BuildLine(dto, item.LineNumber, item.TaxRate, item.TaxInclusive);
        item.Quantity = recalc.Quantity;
        item.LineDiscount = recalc.LineDiscount;
        item.LineTotal = recalc.LineTotal;
        item.TaxAmount = recalc.TaxAmount;
        item.IsComplimentary = complimentary;
    }

    /// <summary>
    /// Bir kalemden <paramref name="quantity"/> adetlik yeni bir kalem ayırır ve döndürür;
    /// iskonto, toplam ve vergi adede göre paylaştırılır, kalan kalemden düşülür. İki
    /// kalemin toplamı ilk kalemin toplamına <b>birebir eşittir</b>.
    /// </summary>
    public static SaleItem SplitLine(SaleItem item, decimal quantity)
    {
        // The quantity must lie strictly between zero and the item quantity, so neither piece is
        // empty.
        if (quantity <= 0 || quantity >= item.Quantity)
            throw new ArgumentOutOfRangeException(nameof(quantity),
                "Bölünen adet sıfırdan büyük ve satır adedinden küçük olmalı.");

        // Share must run before Subtract, because it reads the item's undivided totals.
        var share = Share(item, quantity);
        var split = new SaleItem
        {
            ProductId = item.ProductId,
            UnitId = item.UnitId,
            TaxId = item.TaxId,
            ProductNameSnapshot = item.ProductNameSnapshot,
            Quantity = quantity,
            UnitPrice = item.UnitPrice,
            LineDiscount = share.Discount,
            TaxRate = item.TaxRate,
            TaxAmount = share.Tax,
            TaxInclusive = item.TaxInclusive,
            LineTotal = share.Total,
            LineNumber = item.LineNumber,
            Note = item.Note,
            // İkram bilgisi bölünen kaleme de taşınır.
            IsComplimentary = item.IsComplimentary,
        };

        Subtract(item, quantity, share);
        return split;
    }

    /// <summary>
    /// Kalemin adedini <paramref name="quantity"/> kadar düşürür, kalan kalemin vergisini
    /// yeni toplamdan yeniden hesaplar ve serbest kalan tutarı (eski toplam - yeni toplam)
    /// döndürür.
    /// </summary>
    public static decimal ReduceLine(SaleItem item, decimal quantity)
    {
        if (quantity <= 0 || quantity >= item.Quantity)
            throw new ArgumentOutOfRangeException(nameof(quantity),
                "Düşülen adet sıfırdan büyük ve satır adedinden küçük olmalı.");

        var itemTotal = item.LineTotal;
        // itemTotal is read before Subtract changes LineTotal; the freed amount depends on that
        // order.
        Subtract(item, quantity, Share(item, quantity));
        // This replaces the share tax that Subtract left. The remaining tax is re-derived from the
        // remaining total with BuildLine's formula.
        item.TaxAmount = SaleMoney.Round(item.LineTotal - item.LineTotal / (1 + item.TaxRate));
        return itemTotal - item.LineTotal;
    }

    /// <summary>Bir adede düşen iskonto, toplam ve vergi payı.</summary>
    private readonly record struct LineShare(decimal Discount, decimal Total, decimal Tax);

    /// <summary>
    /// Splits the item's totals at quantity / item.Quantity. Each part is clamped, where the bounds
    /// allow, so that both the share and the remainder keep 0 ≤ discount ≤ gross and 0 ≤ tax ≤
    /// total. The remainder is the exact difference, so the two always add up to the original.
    /// Example: a complimentary item of 2 with LineDiscount 10 and LineTotal 0, split by 1, gives
    /// gross 5, discount 5, total 0 and tax 0 on both sides.
    /// </summary>
    private static LineShare Share(SaleItem item, decimal quantity)
    {
        var ratio = quantity / item.Quantity;
        // LineTotal carries its tax in both modes, so this sum is the tax-included gross.
        var itemGross = item.LineTotal + item.LineDiscount;
        var gross = Clamp(RoundMoney(itemGross * ratio), 0, itemGross);
        var grossRest = itemGross - gross;
        var discount = Clamp(RoundMoney(item.LineDiscount * ratio),
            Math.Max(0m, item.LineDiscount - grossRest), Math.Min(gross, item.LineDiscount));
        var total = gross - discount;
        var totalRest = item.LineTotal - total;
        var tax = item.LineTotal == 0
            ? 0m
            : RoundMoney(item.TaxAmount * total / item.LineTotal);
        tax = Clamp(tax, Math.Max(0m, item.TaxAmount - totalRest), Math.Min(total, item.TaxAmount));
        return new LineShare(discount, total, tax);
    }

    private static void Subtract(SaleItem item, decimal quantity, LineShare share)
    {
        item.Quantity -= quantity;
        item.LineDiscount -= share.Discount;
        item.LineTotal -= share.Total;
        item.TaxAmount -= share.Tax;
    }

    private static decimal RoundMoney(decimal value) => SaleMoney.Round(value);

    /// <summary>
    /// When the bounds cross, max wins, so the result never exceeds max.
    /// </summary>
    private static decimal Clamp(decimal value, decimal min, decimal max)
        => min > max ? max : Math.Min(Math.Max(value, min), max);

    /// <summary>Belge toplamlarını kalemlerden atar.</summary>
    public static void ApplyTotals(Domain.Sales.Sale sale, IReadOnlyList<SaleItem> items)
    {
        (sale.SubTotal, sale.TaxTotal, sale.GrandTotal) = Totals(items);
        // DiscountTotal = kalem iskontolarının toplamı.
        sale.DiscountTotal = items.Sum(i => i.LineDiscount);
    }
}
