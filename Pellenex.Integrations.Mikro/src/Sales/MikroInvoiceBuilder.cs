/*
 * Turns Pellenex sales and refunds into dictionaries for Mikro invoice documents and cash-receipt
 * (Tahsilat) records. The caller first runs BuildLines, which drops complimentary and zero-total
 * items, splits each remaining item into rounded net and tax, and forces the lines to sum to the
 * grand total. It then passes those lines to BuildDocument or BuildRefundDocument, which both go
 * through Build to produce one header dictionary with the detail lines nested under "detay". Every
 * numeric document code is looked up by key in the settings' EvrakKodlari, so the values are set
 * per installation rather than in this code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellenex.Domain.Sales;
using Pellenex.Integrations.Mikro.Settings;

namespace Pellenex.Integrations.Mikro.Sales;

/// <summary>
/// Builds Mikro RaporXml invoice documents from Pellenex sales.
/// </summary>
public static class MikroInvoiceBuilder
{
    /// <summary>Maps sale items to external lines (net excl. tax, tax; complimentary and zero-total lines skipped)
    /// and adjusts the last line's net so the lines sum to the sale's authoritative grand total.</summary>
    public static IReadOnlyList<MikroInvoiceLine> BuildLines(IReadOnlyList<(SaleItem Item, string Sku)> items, decimal grandTotal)
        => BuildLines(items.Select(i => (i.Sku, i.Item.ProductNameSnapshot, i.Item.Quantity, i.Item.LineTotal, i.Item.TaxAmount,
                i.Item.IsComplimentary, i.Item.LineNumber)).ToList(), grandTotal);

    /// <summary>
    /// Refund items always pass false for the complimentary flag, so a refund item is dropped only
    /// when its line total is zero.
    /// </summary>
    public static IReadOnlyList<MikroInvoiceLine> BuildLines(IReadOnlyList<(RefundItem Item, string Sku)> items, decimal grandTotal)
        => BuildLines(items.Select(i => (i.Sku, i.Item.ProductNameSnapshot, i.Item.Quantity, i.Item.LineTotal, i.Item.TaxAmount,
                false, i.Item.LineNumber)).ToList(), grandTotal);

    private static IReadOnlyList<MikroInvoiceLine> BuildLines(
        IReadOnlyList<(string Sku, string Name, decimal Qty, decimal LineTotal, decimal TaxAmount, bool Complimentary, int Line)> items,
        decimal grandTotal)
    {
        var lines = new List<MikroInvoiceLine>();
        // Lines are ordered by line number, which makes the last line (the one that absorbs
        // rounding drift) the highest-numbered kept item.
        foreach (var i in items.OrderBy(x => x.Line))
        {
            if (i.Complimentary || i.LineTotal == 0m) continue;
            var tax = decimal.Round(i.TaxAmount, 2);
            // LineTotal is treated as tax-inclusive, and total and tax are rounded separately, so
            // each line's net plus tax equals its rounded total.
            var net = decimal.Round(i.LineTotal, 2) - tax;
            lines.Add(new MikroInvoiceLine(i.Sku, i.Name, i.Qty, net, tax));
        }
        // With no billable lines, an empty list is returned and the grand total is never
        // reconciled.
        if (lines.Count == 0) return lines;

        // Despite its name, this holds the rounding drift, e.g. grand total 100.00 and three lines
        // each 27.78 + 5.55 give 99.99, so 0.01 is added to the last net (27.79).
        var taxTotal = decimal.Round(grandTotal, 2) - lines.Sum(l => l.Net + l.Tax);
        if (taxTotal != 0m)
        {
            // absorb the rounding drift into the last line's net so the invoice total matches Pellenex
            var last = lines[^1];
            lines[^1] = last with { Net = last.Net + taxTotal };
        }
        return lines;
    }

    /// <summary>
    /// Entries in extraHeader are copied over the built header last, so they can replace any
    /// standard field.
    /// </summary>
    public static Dictionary<string, object?> BuildDocument(Sale sale, IReadOnlyList<MikroInvoiceLine> lines, MikroSettings s, string cariKodu, DateOnly localDate,
        IReadOnlyDictionary<string, object>? extraHeader = null)
        => Build(sale.Number, $"Pellenex satış {sale.Number}", lines, s, cariKodu, localDate, iade: false, extraHeader);

    public static Dictionary<string, object?> BuildRefundDocument(Refund refund, IReadOnlyList<MikroInvoiceLine> lines, MikroSettings s, string cariKodu, DateOnly localDate)
        => Build(refund.Number, $"Pellenex iade {refund.Number}", lines, s, cariKodu, localDate, iade: true, extraHeader: null);

    /// <summary>
    /// Builds a Mikro Tahsilat document, which records the cash transaction separately from the invoice.
    /// </summary>
    public static Dictionary<string, object?> BuildTahsilatLine(decimal amount, string cariKodu, string kasaKodu, MikroSettings s, DateOnly localDate)
    {
        // Unlike the invoice builders, this uses the "tahsilat_*" keys and formats the amount as
        // an invariant "0.00" string rather than a decimal.
        int Code(string key) => MikroEvrakKodlari.Get(s.EvrakKodlari, key);
        return new Dictionary<string, object?>
        {
            ["cha_kod"] = cariKodu,
            ["cha_tarihi"] = localDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ["cha_evrakno_seri"] = s.EvrakSeri,
            ["cha_evrak_tip"] = Code("tahsilat_evrak_tip"),
            ["cha_tip"] = Code("tahsilat_tip"),
            ["cha_cinsi"] = Code("tahsilat_cinsi"),
            ["cha_cari_cins"] = Code("tahsilat_cari_cins"),
            ["cha_kasa_hizmet"] = Code("tahsilat_kasa_hizmet"),
            ["cha_kasa_hizkod"] = kasaKodu,
            ["cha_normal_Iade"] = Code("tahsilat_normal_iade"),
            ["cha_meblag"] = decimal.Round(amount, 2).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    private static Dictionary<string, object?> Build(string number, string description, IReadOnlyList<MikroInvoiceLine> lines, MikroSettings s,
        string cariKodu, DateOnly localDate, bool iade, IReadOnlyDictionary<string, object>? extraHeader)
    {
        int Code(string key) => MikroEvrakKodlari.Get(s.EvrakKodlari, key);
        var date = localDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // One return/normal code, chosen by the refund flag, is shared by the header and every
        // detail line.
        var normalIade = iade ? Code("iade_normal_iade") : Code("cha_normal_iade");

        // Refund lines set the giris warehouse key and sale lines set the cikis key, both to the
        // same DepoNo.
        var detail = lines.Select(l => new Dictionary<string, object?>
        {
            ["sth_stok_kod"] = l.Sku, ["sth_miktar"] = l.Quantity, ["sth_tutar"] = l.Net, ["sth_vergi"] = l.Tax,
            ["sth_birim_pntr"] = 1, ["sth_tarih"] = date, ["sth_evrakno_seri"] = s.EvrakSeri,
            ["sth_evraktip"] = Code("sth_evraktip"), ["sth_tip"] = Code("sth_tip"), ["sth_cins"] = Code("sth_cins"),
            ["sth_normal_iade"] = normalIade, ["sth_cari_kodu"] = cariKodu, ["sth_aciklama"] = Truncate(l.Name, 50),
            [iade ? "sth_giris_depo_no" : "sth_cikis_depo_no"] = s.DepoNo,
        }).Cast<object>().ToList();

        // cha_aratoplam sums the nets after the drift adjustment, so it excludes tax.
        var header = new Dictionary<string, object?>
        {
            ["cha_kod"] = cariKodu,
            ["cha_tarihi"] = date,
            ["cha_evrakno_seri"] = s.EvrakSeri,
            ["cha_evrak_tip"] = Code("cha_evrak_tip"),
            ["cha_tip"] = Code("cha_tip"),
            ["cha_cinsi"] = Code("cha_cinsi"),
            ["cha_normal_Iade"] = normalIade,
            ["cha_aratoplam"] = lines.Sum(l => l.Net),
            ["cha_aciklama"] = Truncate(description, 50),
            ["detay"] = detail,
        };
        // Assignment by key overwrites existing entries, including "detay", instead of throwing on
        // a duplicate key.
        if (extraHeader != null)
        {
            foreach (var kv in extraHeader)
                header[kv.Key] = kv.Value;
        }
        return header;
    }

    /// <summary>
    /// Keeps the first max characters; shorter strings are returned unchanged.
    /// </summary>
    private static string Truncate(string v, int max) => v.Length <= max ? v : v[..max];
}
