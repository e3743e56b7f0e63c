using System.Data;
using System.Globalization;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Integrations.Mikro.Api;
using Pellenex.Integrations.Mikro.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Integrations.Mikro.Stock;

/// <summary>SQL templates for reading Mikro products/barcodes/prices/stock/customers.</summary>
public static class MikroSql
{
    /// <summary>
    /// Matches the TOP 1000 in the default stock and customer templates; change them together.
    /// </summary>
    public const int PageSize = 1000;

    // Template placeholders: {son} code cursor, {son2} upper bound (barcode/price/quantity pull), {kod} customer code, {depo} MIKRO WAREHOUSE NO (sth_giris_depo_no), {liste} price-list number.
    public const string DefaultStockSql = "SELECT TOP 1000 sto_kod, sto_isim, sto_birim1_ad, sto_birim2_katsayi, sto_perakende_vergi FROM STOKLAR WHERE sto_kod > {son} AND ISNULL(sto_iptal,0)=0 AND ISNULL(sto_pasif_fl,0)=0 ORDER BY sto_kod";
    // The customer's billing address (cari_fatura_adres_no) is joined.
    public const string DefaultCariSql = "SELECT TOP 1000 c.cari_kod, c.cari_unvan1, c.cari_unvan2, c.cari_VergiKimlikNo, c.cari_vdaire_no, c.cari_vdaire_adi, c.cari_EMail, c.cari_CepTel, a.adr_tel_bolge_kodu, a.adr_tel_no1, a.adr_cadde, a.adr_mahalle, a.adr_sokak, a.adr_ilce, a.adr_il FROM CARI_HESAPLAR c LEFT JOIN CARI_HESAP_ADRESLERI a ON a.adr_cari_kod = c.cari_kod AND a.adr_adres_no = c.cari_fatura_adres_no WHERE c.cari_kod > {son} AND ISNULL(c.cari_iptal,0)=0 ORDER BY c.cari_kod";
    /// <summary>
    /// cha_tip 0 adds and any other type subtracts: 500 of type 0 and 200 of type 1 give 300. With
    /// no matching rows, SUM yields NULL, not 0.
    /// </summary>
    public const string DefaultBalanceSql = "SELECT SUM(CASE WHEN cha_tip = 0 THEN cha_meblag ELSE -cha_meblag END) AS bakiye FROM CARI_HESAP_HAREKETLERI WHERE cha_kod = {kod} AND ISNULL(cha_iptal,0)=0";   // per-customer balance
    /// <summary>
    /// Barcode, price and quantity queries cover codes after {son} up to and including {son2}.
    /// </summary>
    public const string BarcodeSql = "SELECT bar_kodu, bar_stokkodu, bar_birimpntr, bar_master FROM BARKOD_TANIMLARI WHERE bar_stokkodu > {son} AND bar_stokkodu <= {son2} AND ISNULL(bar_iptal,0)=0";
    /// <summary>
    /// Unit pointer 1 or NULL only. Both warehouse 0 and {depo} rows are returned, so one product
    /// can yield two price rows.
    /// </summary>
    public const string PriceSql = "SELECT sfiyat_stokkod, sfiyat_fiyati, sfiyat_deposirano FROM STOK_SATIS_FIYAT_LISTELERI WHERE sfiyat_stokkod > {son} AND sfiyat_stokkod <= {son2} AND sfiyat_listesirano = {liste} AND sfiyat_deposirano IN (0, {depo}) AND ISNULL(sfiyat_birim_pntr,1)=1 AND ISNULL(sfiyat_iptal,0)=0";   // only the MASTER unit (1); warehouse-specific ({depo}) and general (0) prices.
    // NET warehouse stock (giris − cikis) per product for the selected depo — sth_giris_depo_no/sth_cikis_depo_no are the MIKRO WAREHOUSE NO ({depo}).
    public const string DefaultQuantitySql = "SELECT sth_stok_kod AS sto_kod, SUM(CASE WHEN sth_giris_depo_no = {depo} THEN sth_miktar ELSE 0 END) - SUM(CASE WHEN sth_cikis_depo_no = {depo} THEN sth_miktar ELSE 0 END) AS miktar FROM STOK_HAREKETLERI WHERE sth_stok_kod > {son} AND sth_stok_kod <= {son2} AND (sth_giris_depo_no = {depo} OR sth_cikis_depo_no = {depo}) AND ISNULL(sth_iptal,0)=0 GROUP BY sth_stok_kod";

    /// <summary>
    /// Builds a quoted T-SQL literal. Quotes are doubled, control characters are dropped, and input
    /// stops once the literal passes 200 characters. "O'Neil" becomes 'O''Neil'.
    /// </summary>
    public static string Literal(string? value)
    {
        var v = value ?? "";
        var sb = new System.Text.StringBuilder(v.Length + 2).Append('\'');
        foreach (var c in v)
        {
            // The doubled quote is appended whole before the length check, so truncation never
            // leaves an unpaired quote.
            if (c == '\'') sb.Append("''");
            else if (char.IsControl(c)) continue;   // control characters are dropped from SQL literals
            else sb.Append(c);
            if (sb.Length > 200) break;
        }
        return sb.Append('\'').ToString();
    }

    /// <summary>
    /// Invariant culture keeps the digits free of culture-specific signs or separators.
    /// </summary>
    public static string Int(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <param name="depo">MIKRO WAREHOUSE NO (sth_giris_depo_no).</param>
    public static string Fill(string template, string? son = null, string? son2 = null, int depo = 0, int liste = 0, string? kod = null)
        => template.Replace("{kod}", Literal(kod ?? ""), StringComparison.Ordinal)
                   .Replace("{son}", Literal(son ?? ""), StringComparison.Ordinal)
                   .Replace("{son2}", Literal(son2 ?? ""), StringComparison.Ordinal)
                   .Replace("{depo}", Int(depo), StringComparison.Ordinal)
                   .Replace("{liste}", Int(liste), StringComparison.Ordinal);
}

/// <summary>Row value reading (according to the ACTUAL JSON type): a string never falls back to the raw JSON text; decimal parsing supports tr-TR/invariant.</summary>
public static class MikroRow
{
    /// <summary>
    /// Numbers keep their raw JSON text (5.0 stays "5.0") and booleans become "1"/"0". Missing
    /// keys, JSON null, objects and arrays give null.
    /// </summary>
    public static string? Str(IReadOnlyDictionary<string, JsonElement> row, string key)
    {
        if (!row.TryGetValue(key, out var e)) return null;
        return e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.GetRawText(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => null
        };
    }

    /// <summary>
    /// Returns null for missing keys, blank strings, JSON null and unparsable text.
    /// </summary>
    public static decimal? Num(IReadOnlyDictionary<string, JsonElement> row, string key)
    {
        if (!row.TryGetValue(key, out var e)) return null;
        if (e.ValueKind == JsonValueKind.Number && e.TryGetDecimal(out var d)) return d;
        if (e.ValueKind == JsonValueKind.String)
        {
            var s = e.GetString()?.Trim();
            if (string.IsNullOrEmpty(s)) return null;
            // Invariant without group separators is tried first, then tr-TR, then invariant with group separators.
            // "1.234,56" fails the first and tr-TR reads it as 1234.56; "12,5" reads as 12.5.
            if (decimal.TryParse(s, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d)) return d;
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.GetCultureInfo("tr-TR"), out d)) return d;
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return d;
        }
        return null;
    }
}
