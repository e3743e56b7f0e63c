/*
 * Exercises the retail catalog and printing API on one shared PellenexApp fixture set up as the
 * Bakkal trial. Each test gets an admin client from AdminAsync, which ensures the trial before
 * logging in, so any test can run first. Products come from ProductAsync with random barcodes, so
 * tests sharing the fixture do not find each other's data. The tests cover reference-barcode
 * import, CSV export and import, labels and scale PLU files, combo menus with sold-out components,
 * recipes, translations, menu publishing, network printers and receipt templates. The last test
 * checks that restaurant-only routes are closed under this trial.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Catalog;
using Xunit;
using static Pellenex.Tests.Api.CatalogTests;
using static Pellenex.Tests.Api.SellingRetailTests;

namespace Pellenex.Tests.Api;

/// <summary>Under the real Bakkal trial: reference barcodes, CSV, combos, recipes,
/// translations, menu publishing, printers and receipt templates.</summary>
public class RetailCatalogTests(PellenexApp app) : IClassFixture<PellenexApp>
{
    /// <summary>
    /// Ensures the Bakkal trial on the shared fixture before logging in, so each test works no
    /// matter which ran before it.
    /// </summary>
    private async Task<HttpClient> AdminAsync()
    {
        await BakkalTrialAsync(app);
        return await app.LoginAdminAsync();
    }

    /// <summary>
    /// NextInt64 excludes its upper bound, so the suffix runs from 1,000,000,000 to 9,999,999,998
    /// and every code has 13 characters, for example "8691234567890".
    /// </summary>
    private static string Code() => "869" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);

    /// <summary>
    /// The product is created under a fresh barcode and then read back by that barcode, so callers
    /// get the stored record with its id, sku and unitId.
    /// </summary>
    private static async Task<JsonElement> ProductAsync(HttpClient c, string name, decimal price)
    {
        var code = Code();
        await CreateProductAsync(c, name, price, code);
        return await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/{code}"));
    }

    [Fact]
    public async Task reference_barcode_becomes_a_local_product()
    {
        var c = await AdminAsync();
        // The reference catalog is filled by a hosted service, so the test finds the wrapper
        // around ReferenceCatalogService and waits up to 30 seconds for InnerStarted before it
        // looks up a reference barcode.
        var loader = app.Services.GetServices<IHostedService>().OfType<MigrationGatedHostedService>().Single(h => h.Inner is ReferenceCatalogService);
        Assert.True(SpinWait.SpinUntil(() => loader.InnerStarted, TimeSpan.FromSeconds(30)));
        // A fixed barcode, unlike the random ones, so it must already be in the reference catalog.
        const string code = "8699990000026";
        var reference = await Ok(await c.GetAsync($"/api/v1/catalog/reference/by-barcode/{code}"));
        Assert.Equal("Maden Suyu", reference.GetProperty("name").GetString());
        Assert.Equal("200 ml", reference.GetProperty("quantity").GetString());
        await ProductAsync(c, "Gazoz", 10m);
        // The first unit in the list is used for the new product.
        var unitId = (await c.GetFromJsonAsync<JsonElement>("/api/v1/catalog/units"))[0].GetProperty("id").GetGuid();
        // Materializing makes a local product from the reference record. It takes its name from
        // the reference and its price, unit, tax and stock from this body, and the returned id
        // must match the product later found under the same barcode.
        var made = await Ok(await c.PostAsJsonAsync($"/api/v1/catalog/reference/by-barcode/{code}/materialize",
            new { price = 12.5m, unitId, taxId = Tax, categoryId = (Guid?)null, stockQuantity = 24m }));
        var local = await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/{code}"));
        Assert.Equal(made.GetProperty("id").GetGuid(), local.GetProperty("id").GetGuid());
        Assert.Equal(12.5m, local.GetProperty("price").GetDecimal());
        Assert.Equal("Maden Suyu", local.GetProperty("name").GetString());
        Assert.Equal((24m, Guid.Parse(Tax), unitId), (local.GetProperty("stockQuantity").GetDecimal(), Guid.Parse(local.GetProperty("taxId").GetString()!), local.GetProperty("unitId").GetGuid()));
    }

    [Fact]
    public async Task csv_export_edit_import_labels_and_scale_plu()
    {
        var c = await AdminAsync();
        var p = await ProductAsync(c, "Peynir", 100m);
        var csv = await c.GetStringAsync("/api/v1/catalog/products/export/csv");
        // A leading byte-order mark is stripped and the text is split on '\n' only. Rows may keep
        // a trailing '\r', which is why the row is trimmed and the header cells are trimmed one by
        // one.
        var lines = csv.TrimStart('\uFEFF').Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Contains(lines, l => l.Contains("Peynir"));
        // Columns are found by their header names, so the test does not depend on column order.
        var head = lines[0].Split(';').Select(h => h.Trim()).ToList();
        var row = lines.Single(l => l.Contains("Peynir")).TrimEnd('\r').Split(';');
        // The exported row must show tax 20, price 100, stock 50 and active "Evet". Numbers are
        // parsed with the invariant culture, so the export writes a dot as the decimal separator.
        Assert.Equal(("20", 100m, 50m, "Evet"), (row[head.IndexOf("KDV")], decimal.Parse(row[head.IndexOf("Fiyat")], System.Globalization.CultureInfo.InvariantCulture),
            decimal.Parse(row[head.IndexOf("Mevcut Stok")], System.Globalization.CultureInfo.InvariantCulture), row[head.IndexOf("Aktif")]));
        (row[head.IndexOf("Ad")], row[head.IndexOf("Fiyat")]) = ("Beyaz Peynir", "120,50");
        // The file sent back has the header, the edited row and one new row: SKU KSR-1, name
        // Kaşar, tax 20, price 250, two "Evet" flags and PLU 00042. One update and one create are
        // expected.
        var edited = lines[0] + "\n" + string.Join(';', row) + "\nKSR-1;Kaşar;;;20;250;;;;;Evet;Evet;00042;;";
        var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(edited)) { Headers = { ContentType = new MediaTypeHeaderValue("text/csv") } }, "file", "urunler.csv" } };
        var imported = await Ok(await c.PostAsync("/api/v1/catalog/products/import/csv", form));
        Assert.Equal((1, 1), (imported.GetProperty("created").GetInt32(), imported.GetProperty("updated").GetInt32()));
        var id = p.GetProperty("id").GetGuid();
        // The edit is checked twice, the name by product id and the parsed price 120.50 by SKU.
        Assert.Equal("Beyaz Peynir", (await c.GetFromJsonAsync<JsonElement>($"/api/v1/catalog/products/{id}/detail")).GetProperty("name").GetString());
        Assert.Equal(120.50m, (await Ok(await c.GetAsync($"/api/v1/catalog/products/by-sku/{p.GetProperty("sku").GetString()}"))).GetProperty("price").GetDecimal());

        // Labels are built from current data, so the label already shows the imported price.
        var labels = await Ok(await c.PostAsJsonAsync("/api/v1/catalog/products/labels", new { productIds = new[] { id } }));
        Assert.Equal(120.50m, Assert.Single(labels.EnumerateArray()).GetProperty("price").GetDecimal());
        Assert.Equal("Kaşar", (await Ok(await c.GetAsync("/api/v1/catalog/products/by-plu/00042"))).GetProperty("name").GetString());
        // In the CSV scale export a row reads PLU;SKU;name;price with two decimals;unit;tax.
        Assert.Contains("00042;KSR-1;Kaşar;250.00;adet;20", await c.GetStringAsync("/api/v1/catalog/products/scale-plu/export?format=csv"));
        var plu = await c.GetAsync("/api/v1/catalog/products/scale-plu/export?format=txt");
        Assert.Equal("text/plain", plu.Content.Headers.ContentType?.MediaType);
        // In the text scale export the price has no separator: 250.00 becomes 25000.
        Assert.Contains("00042,Kaşar,25000,adet", await plu.Content.ReadAsStringAsync());
        // Only the csv and txt formats are accepted, so any other format gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync("/api/v1/catalog/products/scale-plu/export?format=xls")).StatusCode);
    }

    [Fact]
    public async Task product_becomes_a_set_menu_with_a_choice_group()
    {
        var c = await AdminAsync();
        var menu = await ProductAsync(c, "Menü", 150m);
        var (cola, ayran) = (await ProductAsync(c, "Kola", 30m), await ProductAsync(c, "Ayran", 20m));
        var id = menu.GetProperty("id").GetGuid();
        // One drink group in which exactly one option is chosen: Kola adds 5 to the price and
        // Ayran, the default, adds nothing.
        var combo = await Ok(await c.PutAsJsonAsync($"/api/v1/catalog/management/combos/{id}", new
        {
            groups = new[] { new { name = "İçecek", minSelect = 1, maxSelect = 1, sortOrder = 1, options = new[] {
                new { productId = cola.GetProperty("id").GetGuid(), extraPrice = 5m, isDefault = false, sortOrder = 1 },
                new { productId = ayran.GetProperty("id").GetGuid(), extraPrice = 0m, isDefault = true, sortOrder = 2 } } } },
        }));
        Assert.Equal(2, Assert.Single(combo.GetProperty("groups").EnumerateArray()).GetProperty("options").GetArrayLength());
        Assert.Contains((await c.GetFromJsonAsync<JsonElement>("/api/v1/catalog/combos")).EnumerateArray(), x => x.GetProperty("productId").GetGuid() == id);

        // Kola has a required modifier group; as a combo component it is sold with the combo's own choice.
        var ice = await Ok(await c.PostAsJsonAsync("/api/v1/catalog/management/modifier-groups", new
        { name = "Buz", minSelect = 1, maxSelect = 1, isPortion = false, isActive = true, sortOrder = 1, options = new[] { new { name = "Buzlu", priceDelta = 0m } } }));
        await Ok(await c.PutAsJsonAsync($"/api/v1/catalog/management/products/{cola.GetProperty("id").GetGuid()}/modifier-groups", new { groupIds = new[] { ice.GetProperty("id").GetGuid() } }));
        // The checkout refers to the combo option's own id, not to Kola's product id.
        var colaOption = combo.GetProperty("groups")[0].GetProperty("options").EnumerateArray().Single(o => o.GetProperty("productId").GetGuid() == cola.GetProperty("id").GetGuid()).GetProperty("id").GetGuid();
        var till = await OpenTillAsync(app);
        // Rebuilt on each call so every attempt has its own requestId. The cash amount 155 is the
        // menu's 150 plus Kola's extra 5.
        object Checkout() => new
        {
            lines = new[] { new { productId = id, unitId = menu.GetProperty("unitId").GetGuid(), taxId = Tax, productName = "Menü", unitPrice = 150m, quantity = 1m, comboOptionIds = new[] { colaOption } } },
            payments = new[] { new { method = "Cash", amount = 155m, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid(),
        };
        // A sold-out component is refused inside the combo, naming the component, until it is cleared.
        var colaAvailability = $"/api/v1/catalog/products/{cola.GetProperty("id").GetGuid()}/availability";
        // Kola is marked unavailable for two hours, so a combo that chooses it must be refused.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PutAsJsonAsync(colaAvailability, new { unavailable = true, untilUtc = DateTime.UtcNow.AddHours(2), reason = "Bitti" })).StatusCode);
        var refused = await till.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", Checkout());
        Assert.False(refused.IsSuccessStatusCode);
        var refusedBody = await refused.Content.ReadAsStringAsync();
        Assert.Contains("\"unavailable\"", refusedBody);
        Assert.Contains("Kola", refusedBody);
        // Once the flag is cleared, the same checkout goes through and the stored sale totals 150
        // + 5 = 155.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PutAsJsonAsync(colaAvailability, new { unavailable = false })).StatusCode);
        var sold = await Ok(await till.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", Checkout()));
        Assert.Equal(155m, (await Ok(await till.GetAsync($"/api/v1/sales/{sold.GetProperty("saleId").GetGuid()}"))).GetProperty("grandTotal").GetDecimal());
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/v1/catalog/management/combos/{id}")).StatusCode);
    }

    [Fact]
    public async Task recipe_product_consumes_its_ingredients()
    {
        var c = await AdminAsync();
        var (toast, bread) = (await ProductAsync(c, "Kaşarlı Tost", 80m), await ProductAsync(c, "Ekmek", 10m));
        var id = toast.GetProperty("id").GetGuid();
        // A new product starts with the Direct policy. The unknown value "Always" is refused with
        // 400 before the policy is switched to Recipe.
        Assert.Equal("Direct", (await Ok(await c.GetAsync($"/api/v1/catalog/products/{id}/consumption-policy"))).GetProperty("consumptionPolicy").GetString());
        var bad = await c.PutAsJsonAsync($"/api/v1/catalog/products/{id}/consumption-policy", new { consumptionPolicy = "Always" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        await Ok(await c.PutAsJsonAsync($"/api/v1/catalog/products/{id}/consumption-policy", new { consumptionPolicy = "Recipe" }));
        // The recipe yields one toast from 0.5 bread with 5% waste. The response must keep the
        // Recipe policy, and the active recipe read back must have a single line of 0.5.
        var recipe = await Ok(await c.PostAsJsonAsync($"/api/v1/catalog/products/{id}/recipe", new
        {
            yieldQuantity = 1m, note = "Standart", lines = new[] { new { ingredientProductId = bread.GetProperty("id").GetGuid(), quantity = 0.5m, wastePercent = 5m } },
        }));
        Assert.Equal("Recipe", recipe.GetProperty("consumptionPolicy").GetString());
        var read = await Ok(await c.GetAsync($"/api/v1/catalog/products/{id}/recipe"));
        Assert.Equal(0.5m, Assert.Single(read.GetProperty("active").GetProperty("lines").EnumerateArray()).GetProperty("quantity").GetDecimal());
        Assert.Equal("Recipe", (await Ok(await c.GetAsync($"/api/v1/catalog/products/{id}/consumption-policy"))).GetProperty("consumptionPolicy").GetString());
    }

    [Fact]
    public async Task menu_languages_translations_and_allergens_are_saved()
    {
        var c = await AdminAsync();
        var id = (await ProductAsync(c, "Mercimek Çorbası", 60m)).GetProperty("id").GetGuid();
        // English is enabled first, and the translation below is saved for that language.
        await Ok(await c.PutAsJsonAsync("/api/v1/catalog/management/i18n/languages", new { languages = new[] { "en" } }));
        await Ok(await c.PutAsJsonAsync("/api/v1/catalog/management/i18n", new
        {
            translations = new[] { new { entityType = "product", entityId = id, language = "en", name = "Lentil Soup", description = (string?)null } },
            foods = new[] { new { productId = id, contains = new[] { "gluten" }, traces = Array.Empty<string>(), tags = Array.Empty<string>() } },
        }));
        var overview = await Ok(await c.GetAsync("/api/v1/catalog/management/i18n"));
        Assert.Contains("en", overview.GetProperty("languages").EnumerateArray().Select(x => x.GetString()));
        Assert.Contains(overview.GetProperty("translations").EnumerateArray(), t => t.GetProperty("name").GetString() == "Lentil Soup");
        // The allergen list is compared as its JSON text, so this is a substring match on
        // "gluten".
        Assert.Contains("gluten", overview.GetProperty("foods").EnumerateArray().Single(f => f.GetProperty("productId").GetGuid() == id).GetProperty("contains").ToString());
    }

    [Fact]
    public async Task menu_is_validated_published_and_printed_as_a_price_list()
    {
        var c = await AdminAsync();
        var kunefe = (await ProductAsync(c, "Künefe", 140m)).GetProperty("id").GetGuid();
        // An inactive modifier group with a +60 "Duble" option is attached to Künefe. The menu
        // must still be publishable, and the option must not show on the printed price list.
        var off = await Ok(await c.PostAsJsonAsync("/api/v1/catalog/management/modifier-groups", new
        { name = "Eski Boy", minSelect = 0, maxSelect = 1, isPortion = false, isActive = false, sortOrder = 1, options = new[] { new { name = "Duble", priceDelta = 60m } } }));
        await Ok(await c.PutAsJsonAsync($"/api/v1/catalog/management/products/{kunefe}/modifier-groups", new { groupIds = new[] { off.GetProperty("id").GetGuid() } }));
        var check = await Ok(await c.GetAsync("/api/v1/catalog/menu-validation"));
        Assert.True(check.GetProperty("publishable").GetBoolean(), check.ToString());
        // Publishing returns a version number and a non-empty content hash, and "latest" must then
        // return that same version with its note.
        var pub = await Ok(await c.PostAsJsonAsync("/api/v1/catalog/menu-publications", new { note = "Yaz menüsü" }));
        var version = pub.GetProperty("version").GetInt32();
        Assert.False(string.IsNullOrEmpty(pub.GetProperty("contentHash").GetString()));
        var latest = await Ok(await c.GetAsync("/api/v1/catalog/menu-publications/latest"));
        Assert.Equal(version, latest.GetProperty("version").GetInt32());
        Assert.Equal("Yaz menüsü", latest.GetProperty("note").GetString());
        var html = await c.GetAsync($"/api/v1/catalog/menu-publications/{version}/price-list?format=html");
        Assert.Equal(HttpStatusCode.OK, html.StatusCode);
        Assert.Contains("Künefe", await html.Content.ReadAsStringAsync());
        // The HTML price list writes prices with a decimal comma, so 140 appears as "140,00".
        Assert.Contains("140,00", await html.Content.ReadAsStringAsync());
        Assert.DoesNotContain("Duble", await html.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task printer_is_defined_and_a_test_slip_reaches_it()
    {
        var c = await AdminAsync();
        // Port 0 lets the operating system pick a free loopback port, which is then given to the
        // printer.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Accepts one connection and copies until the sender closes it, so the bytes are only
        // complete once the printer call has closed its connection.
        var received = Task.Run(async () =>
        {
            using var peer = await listener.AcceptTcpClientAsync();
            using var ms = new MemoryStream();
            await peer.GetStream().CopyToAsync(ms);
            return ms.ToArray();
        });
        var printer = await Ok(await c.PostAsJsonAsync("/api/v1/printing/printers",
            new { name = "Kasa Yazıcı", role = "Receipt", transport = "Network", target = "127.0.0.1", port, widthChars = 42 }));
        var id = printer.GetProperty("id").GetGuid();
        Assert.Contains((await c.GetFromJsonAsync<JsonElement>("/api/v1/printing/printers")).EnumerateArray(), p => p.GetProperty("id").GetGuid() == id);
        var test = await Ok(await c.PostAsync($"/api/v1/printing/printers/{id}/test", null));
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        // Waits at most 10 seconds for the slip. The bytes are read as Latin-1 and must contain
        // "TEST" and no '?' characters.
        var bytes = await received.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("TEST", Encoding.Latin1.GetString(bytes));
        Assert.DoesNotContain("?", Encoding.Latin1.GetString(bytes));
        // A network printer with port 0 is refused with 400.
        var noPort = await c.PostAsJsonAsync("/api/v1/printing/printers", new { name = "X", role = "Kitchen", transport = "Network", target = "127.0.0.1", port = 0 });
        Assert.Equal(HttpStatusCode.BadRequest, noPort.StatusCode);
    }

    [Fact]
    public async Task receipt_template_is_previewed_and_saved()
    {
        var c = await AdminAsync();
        // The Sale template already has blocks before anything is saved.
        var current = await Ok(await c.GetAsync("/api/v1/printing/templates/Sale"));
        Assert.NotEmpty(current.GetProperty("blocks").EnumerateArray());
        var blocks = new[] { new { type = "Text", visible = true, align = "Center", bold = true, doubleHeight = false, value = "HOŞ GELDİNİZ", indent = 0 } };
        // In the preview lines, Turkish letters come out as ASCII, so "HOŞ GELDİNİZ" shows as "HOS
        // GELDINIZ", while the saved block keeps the original text.
        var preview = await Ok(await c.PostAsJsonAsync("/api/v1/printing/preview?type=Sale", new { widthChars = 32, name = "Kısa", blocks }));
        Assert.Equal(32, preview.GetProperty("widthChars").GetInt32());
        Assert.Contains("HOS GELDINIZ", preview.GetProperty("lines").ToString());
        // A kitchen preview with no blocks still returns exactly one line containing "YOKTUR".
        var kitchen = await Ok(await c.PostAsJsonAsync("/api/v1/printing/preview?type=Kitchen", new { widthChars = 42, name = "Mutfak", blocks = Array.Empty<object>() }));
        Assert.Single(kitchen.GetProperty("lines").EnumerateArray(), l => l.GetProperty("text").GetString()!.Contains("YOKTUR"));
        await Ok(await c.PutAsJsonAsync("/api/v1/printing/templates/Sale", new { widthChars = 32, name = "Kısa", blocks }));
        var saved = await Ok(await c.GetAsync("/api/v1/printing/templates/Sale"));
        Assert.Equal("HOŞ GELDİNİZ", Assert.Single(saved.GetProperty("blocks").EnumerateArray()).GetProperty("value").GetString());
        var till = await SellingRetailTests.OpenTillAsync(app);
        var sale = await Ok(await till.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new
        {
            lines = new[] { SellingRetailTests.Line(await ProductAsync(c, "Simit", 10m), 1) },
            payments = new[] { new { method = "Cash", amount = 10m, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid(),
        }));
        // The ESC/POS receipt arrives as base64. Decoded as Latin-1, it must show the saved header
        // in its ASCII form.
        var escpos = await Ok(await till.GetAsync($"/api/v1/sales/{sale.GetProperty("saleId").GetGuid()}/receipt/escpos?width=32"));
        Assert.Contains("HOS GELDINIZ", Encoding.Latin1.GetString(Convert.FromBase64String(escpos.GetProperty("base64").GetString()!)));
        // An empty block list can be previewed but cannot be saved, so this save gets 400.
        var empty = await c.PutAsJsonAsync("/api/v1/printing/templates/Sale", new { widthChars = 32, name = "Boş", blocks = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
    }

    [Fact]
    public async Task Bakkal_trial_does_not_open_setup_kitchen_kiosk_or_courier_routes()
    {
        // Under the Bakkal trial, setup, kitchen, kiosk and courier routes answer 403 Forbidden,
        // even for an admin.
        var c = await AdminAsync();
        Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync("/api/v1/setup/restaurant-readiness")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync("/api/v1/kitchen/stations")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync("/api/v1/kiosk/menu")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync("/api/v1/couriers")).StatusCode);
    }
}
