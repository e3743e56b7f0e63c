// Stand-in for the Mikro ERP REST API (IMikroApiClient, 010). Per-branch Mikro BaseUrl = http://127.0.0.1:5190/mikro
// Calls (MikroApiClient): POST {BaseUrl}/Api/APIMethods/{method} with {"Mikro":{ApiKey, FirmaKodu, CalismaYili, KullaniciKodu, Sifre, ...fields}}.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Pellenex.Stubs.Stub;

namespace Pellenex.Stubs;

/// <summary>Keeps tables a test fills and the documents and customers it is sent; answers reads with keyset paging.</summary>
public static class MikroStub
{
    private static readonly Dictionary<string, List<JsonObject>> Tables = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<JsonObject> Documents = new();
    private static readonly Dictionary<string, int> Sira = new();
    private static readonly object Gate = new();

    public static void MapMikro(this WebApplication app)
    {
        app.MapPost("/mikro/Api/APIMethods/{method}", (string method, JsonObject? b) =>
        {
            var m = b?["Mikro"] as JsonObject;
            JsonNode? Arg(string key) => b?[key] ?? m?[key];
            if (string.IsNullOrEmpty(S(m?["KullaniciKodu"])) || string.IsNullOrEmpty(S(m?["Sifre"])))
                return Fail("Kullanıcı kodu ya da şifre hatalı.");
            lock (Gate)
                return method.ToLowerInvariant() switch
                {
                    "healthcheck" => Ok("Mikro API çalışıyor."),
                    "sqlveriokuv2" => Ok(Query(S(Arg("SQLSorgu")) ?? "")),
                    "faturakaydetv2" => Save("fatura", Arg("evraklar")),
                    "tahsilattediyekaydetv2" => Save("tahsilat", Arg("evraklar")),
                    "carikaydetv2" => SaveCari(Arg("cari_hesaplar")),
                    "efaturamukellefsorgulav2" => Ok(new JsonObject { ["mukellef"] = Table("EMUKELLEF").Any(r => S(r["vkn"]) == S(Arg("vkn_tckn"))) }),
                    "ebelgegonderv2" => Send(S(Arg("evrak_seri")) ?? "", (int?)Arg("evrak_sira")),
                    "ebelgedurumsorgulav2" => Status(S(Arg("uuid"))),
                    "faturapdfv2" => Pdf(S(Arg("evrak_guid"))),
                    _ => Results.Json(new JsonObject { ["IsSuccess"] = false, ["ErrorMessage"] = "Bilinmeyen metot: " + method }, statusCode: 404),
                };
        });

        // Test only: fill a table (STOKLAR, CARI_HESAPLAR, BARKOD_TANIMLARI, EMUKELLEF {vkn}, ...), read tables and documents.
        app.MapPost("/test/mikro/tables/{table}", (string table, JsonArray rows) =>
        {
            lock (Gate) Table(table).AddRange(rows.OfType<JsonObject>().Select(r => (JsonObject)r.DeepClone()));
            return Results.Ok();
        });
        app.MapGet("/test/mikro/tables/{table}", (string table) => { lock (Gate) return new JsonArray([.. Table(table).Select(r => r.DeepClone())]); });
        app.MapGet("/test/mikro/documents", () => { lock (Gate) return new JsonArray([.. Documents.Select(d => d.DeepClone())]); });
    }

    private static List<JsonObject> Table(string name) =>
        Tables.TryGetValue(name, out var t) ? t : Tables[name] = new();

    /// <summary>Reads the table after FROM; col &gt; 'x', col &lt;= 'x', col = 'x' / n filter rows that carry col; TOP n; ordered by the &gt; column.</summary>
    private static JsonArray Query(string sql)
    {
        // Unlike an SQL engine, nothing here runs SQL: only the table after FROM, TOP n and col >,
        // <= or = literal tests are read, all tests are ANDed whatever joins them in the query,
        // values compare as ordinal text (so 10 sorts before 9), and whole rows return whatever
        // the SELECT list names.
        IEnumerable<JsonObject> rows = Table(Regex.Match(sql, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value);
        string? order = null;
        foreach (Match c in Regex.Matches(sql, @"(\w+)\s*(>|<=|=)\s*(?:'((?:[^']|'')*)'|(\d+)\b)"))
        {
            var col = c.Groups[1].Value;
            var op = c.Groups[2].Value;
            var val = c.Groups[3].Success ? c.Groups[3].Value.Replace("''", "'") : c.Groups[4].Value;
            if (op == ">") order ??= col;
            rows = rows.Where(r => !r.ContainsKey(col) || S(r[col]) is { } v && op switch
            {
                ">" => string.CompareOrdinal(v, val) > 0,
                "<=" => string.CompareOrdinal(v, val) <= 0,
                _ => v == val,
            }).ToList();
        }
        // Any ORDER BY is ignored: rows come in ordinal order of the first > column, or in table
        // insertion order when there is none.
        if (order is not null) rows = rows.OrderBy(r => S(r[order]), StringComparer.Ordinal);
        var top = Regex.Match(sql, @"\bTOP\s+(\d+)", RegexOptions.IgnoreCase);
        return new JsonArray([.. rows.Take(top.Success ? int.Parse(top.Groups[1].Value) : int.MaxValue).Select(r => r.DeepClone())]);
    }

    /// <summary>Numbers each document within its series and keeps it with a new GUID.</summary>
    private static IResult Save(string kind, JsonNode? evraklar)
    {
        var docs = (evraklar as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        if (docs.Count == 0) return Fail("Evrak yok.");
        var result = new JsonArray();
        foreach (var e in docs)
        {
            var seri = S(e["cha_evrakno_seri"]) ?? "";
            var sira = Sira[seri] = Sira.GetValueOrDefault(seri) + 1;
            var guid = Guid.NewGuid().ToString();
            Documents.Add(new JsonObject { ["kind"] = kind, ["seri"] = seri, ["sira"] = sira, ["guid"] = guid, ["evrak"] = e.DeepClone() });
            result.Add(new JsonObject { ["cha_evrakno_seri"] = seri, ["cha_evrakno_sira"] = sira, ["guid"] = guid });
        }
        return Ok(result);
    }

    private static IResult SaveCari(JsonNode? cariler)
    {
        var list = (cariler as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        if (list.Count == 0) return Fail("Cari yok.");
        var table = Table("CARI_HESAPLAR");
        if (list.FirstOrDefault(c => table.Any(r => S(r["cari_kod"]) == S(c["cari_kod"]))) is { } dup)
            return Fail("Cari kodu mevcut: " + S(dup["cari_kod"]));
        table.AddRange(list.Select(c => (JsonObject)c.DeepClone()));
        return Ok(new JsonArray([.. list.Select(c => new JsonObject { ["cari_kod"] = S(c["cari_kod"]) })]));
    }

    /// <summary>Sends an invoice as e-document: it gets an ETTN and a document number and is approved at once.</summary>
    private static IResult Send(string seri, int? sira)
    {
        var doc = Documents.FirstOrDefault(d => S(d["kind"]) == "fatura" && S(d["seri"]) == seri && (int?)d["sira"] == sira);
        if (doc is null) return Fail("Evrak bulunamadı.");
        doc["uuid"] ??= Guid.NewGuid().ToString();
        doc["belgeNo"] ??= $"PLX{DateTime.UtcNow.Year}{Documents.Count(d => d["belgeNo"] is not null) + 1:D9}";
        doc["durum"] = "Onaylandı";
        return Ok(new JsonObject { ["uuid"] = S(doc["uuid"]) });
    }

    private static IResult Status(string? reference)
    {
        var doc = Find(reference);
        return doc is null ? Fail("Belge bulunamadı.")
            : Ok(new JsonObject { ["durum"] = S(doc["durum"]) ?? "Gönderilmedi", ["belgeNo"] = S(doc["belgeNo"]) });
    }

    /// <summary>A one-page PDF naming the document, as base64.</summary>
    private static IResult Pdf(string? guid)
    {
        var doc = Find(guid);
        if (doc is null) return Fail("Evrak bulunamadı.");
        var text = $"BT /F1 14 Tf 40 60 Td (Fatura {S(doc["seri"])}-{S(doc["sira"])}) Tj ET";
        // The file has no cross-reference table or startxref, which the PDF format requires, so
        // only readers that rebuild a missing table can open it.
        var pdf = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
                  "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 300 120]/Contents 4 0 R/Resources<</Font<</F1<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>>>>>>>endobj\n" +
                  $"4 0 obj<</Length {text.Length}>>stream\n{text}\nendstream endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";
        return Ok(Convert.ToBase64String(Encoding.ASCII.GetBytes(pdf)));
    }

    private static JsonObject? Find(string? reference) =>
        reference is null ? null : Documents.FirstOrDefault(d => S(d["uuid"]) == reference || S(d["guid"]) == reference);

    private static IResult Ok(JsonNode? data) => Results.Json(new JsonObject { ["IsSuccess"] = true, ["Data"] = data });

    private static IResult Fail(string message) => Results.Json(new JsonObject { ["IsSuccess"] = false, ["ErrorMessage"] = message });
}
