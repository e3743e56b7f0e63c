using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Pellenex.Tests.Api;

/// <summary>Under the real Bakkal trial: catalogue, lookup, price lists, tenders, business settings.</summary>
public class CatalogTests(PellenexApp app) : IClassFixture<PellenexApp>
{
    public const string Tax = "00000000-0000-0000-0000-000000000203";

    private async Task<HttpClient> AdminAsync()
    {
        await BakkalTrialAsync(app);
        return await app.LoginAdminAsync();
    }

    /// <summary>Starts the Bakkal trial unless this app already holds one.</summary>
    public static async Task BakkalTrialAsync(PellenexApp app)
    {
        var client = app.CreateClient();
        if (!(await client.GetFromJsonAsync<JsonElement>("/api/v1/license")).GetProperty("isValid").GetBoolean())
            await app.StartTrialAsync(client, "Bakkal");
    }

    /// <summary>Creates a category and a product with one barcode; returns the product id.</summary>
    public static async Task<Guid> CreateProductAsync(HttpClient c, string name, decimal price, string barcode)
    {
        var lists = await c.GetFromJsonAsync<JsonElement>("/api/v1/catalog/price-lists");
        if (!lists.EnumerateArray().Any(l => l.GetProperty("isDefault").GetBoolean()))
            await Ok(await c.PostAsJsonAsync("/api/v1/catalog/price-lists", new { name = "Satış", currency = "TRY", isDefault = true }));
        var unitId = (await c.GetFromJsonAsync<JsonElement>("/api/v1/catalog/units"))[0].GetProperty("id").GetGuid();
        var cat = await Ok(await c.PostAsJsonAsync("/api/v1/catalog/categories", new { name = "Kat-" + name, sortOrder = 1 }));
        var p = await Ok(await c.PostAsJsonAsync("/api/v1/catalog/products", new
        {
            name, sku = "SKU-" + barcode, categoryId = cat.GetProperty("id").GetGuid(), unitId, taxId = Tax,
            isActive = true, price, stockQuantity = 50m, barcodes = new[] { barcode },
        }));
        return p.GetProperty("id").GetGuid();
    }

    public static async Task<JsonElement> Ok(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    [Fact]
    public async Task product_is_created_listed_by_category_and_found_by_barcode()
    {
        var c = await AdminAsync();
        var id = await CreateProductAsync(c, "Ayran", 15m, "8690000000011");
        var detail = await c.GetFromJsonAsync<JsonElement>($"/api/v1/catalog/products/{id}/detail");
        var catId = detail.GetProperty("categoryId").GetGuid();
        var list = await c.GetFromJsonAsync<JsonElement>($"/api/v1/catalog/products?categoryId={catId}");
        Assert.Equal(id, Assert.Single(list.EnumerateArray()).GetProperty("id").GetGuid());
        var byCode = await Ok(await c.GetAsync("/api/v1/catalog/products/by-barcode/8690000000011"));
        Assert.Equal(id, byCode.GetProperty("id").GetGuid());
        Assert.Equal(15m, byCode.GetProperty("price").GetDecimal());
        Assert.Equal("null", await c.GetStringAsync("/api/v1/catalog/products/by-barcode/0000"));
    }

    [Fact]
    public async Task product_is_edited_inline_and_by_form_gets_an_image_and_is_deleted()
    {
        var c = await AdminAsync();
        var id = await CreateProductAsync(c, "Limonata", 25m, "8690000000066");
        var d = await c.GetFromJsonAsync<JsonElement>($"/api/v1/catalog/products/{id}/detail");
        await Ok(await c.PatchAsJsonAsync($"/api/v1/catalog/products/{id}/inline", new { price = 27.5m, stockQuantity = 40m, purchasePrice = 12m }));
        var row = (await c.GetFromJsonAsync<JsonElement>("/api/v1/catalog/products/management")).EnumerateArray().Single(r => r.GetProperty("id").GetGuid() == id);
        Assert.Equal((27.5m, 40m, 12m), (row.GetProperty("price").GetDecimal(), row.GetProperty("stockQuantity").GetDecimal(), row.GetProperty("purchasePrice").GetDecimal()));
        await Ok(await c.PutAsJsonAsync($"/api/v1/catalog/categories/{d.GetProperty("categoryId").GetGuid()}", new { name = "İçecek", sortOrder = 2 }));
        await Ok(await c.PutAsJsonAsync($"/api/v1/catalog/products/{id}", new
        {
            name = "Ev Limonatası", sku = d.GetProperty("sku").GetString(), categoryId = d.GetProperty("categoryId").GetGuid(), unitId = d.GetProperty("unitId").GetGuid(),
            taxId = Tax, isActive = true, price = 30m, stockQuantity = 40m, barcodes = new[] { "8690000000059" },
        }));
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        var form = new MultipartFormDataContent { { new ByteArrayContent(png) { Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png") } }, "file", "l.png" } };
        Assert.True((await Ok(await c.PostAsync($"/api/v1/catalog/products/{id}/image", form))).GetProperty("imageVersion").GetInt32() > 0);
        Assert.Equal(png, await c.GetByteArrayAsync($"/api/v1/catalog/products/{id}/image"));
        var edited = await Ok(await c.GetAsync("/api/v1/catalog/products/by-barcode/8690000000059"));
        Assert.Equal(("Ev Limonatası", 30m, 40m), (edited.GetProperty("name").GetString(), edited.GetProperty("price").GetDecimal(), edited.GetProperty("stockQuantity").GetDecimal()));
        Assert.Equal("null", await c.GetStringAsync("/api/v1/catalog/products/by-barcode/8690000000066"));
        Assert.Contains((await c.GetFromJsonAsync<JsonElement>("/api/v1/catalog/categories")).EnumerateArray(), x => x.GetProperty("name").GetString() == "İçecek");
        Assert.Equal(System.Net.HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/v1/catalog/products/{id}")).StatusCode);
        Assert.Equal("null", await c.GetStringAsync("/api/v1/catalog/products/by-barcode/8690000000059"));
    }

    [Fact]
    public async Task price_list_price_is_used_in_lookup()
    {
        var c = await AdminAsync();
        var id = await CreateProductAsync(c, "Kola", 30m, "8690000000028");
        var pl = await Ok(await c.PostAsJsonAsync("/api/v1/catalog/price-lists", new { name = "Toptan", currency = "TRY" }));
        var plId = pl.GetProperty("id").GetGuid();
        await Ok(await c.PutAsJsonAsync($"/api/v1/catalog/price-lists/{plId}/prices/{id}", new { amount = 25m }));
        var prices = await c.GetFromJsonAsync<JsonElement>($"/api/v1/catalog/price-lists/{plId}/prices");
        Assert.Contains(prices.EnumerateArray(), p => p.GetProperty("amount").GetDecimal() == 25m);
        var byCode = await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/8690000000028?priceListId={plId}"));
        Assert.Equal(25m, byCode.GetProperty("price").GetDecimal());
        var till = await SellingRetailTests.OpenTillAsync(app);
        var sold = await Ok(await till.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new
        {
            lines = new[] { SellingRetailTests.Line(byCode, 1) }, priceListId = plId,
            payments = new[] { new { method = "Cash", amount = 25m, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid(),
        }));
        Assert.Equal(25m, (await Ok(await till.GetAsync($"/api/v1/sales/{sold.GetProperty("saleId").GetGuid()}"))).GetProperty("grandTotal").GetDecimal());
    }

    [Fact]
    public async Task payment_method_and_currency_rates_are_saved()
    {
        var c = await AdminAsync();
        var pm = await Ok(await c.PostAsJsonAsync("/api/v1/payment-methods", new { name = "Multinet", code = "MULTINET", kind = "MealCard", operatorCode = "MULTINET" }));
        var list = await c.GetFromJsonAsync<JsonElement>("/api/v1/payment-methods");
        Assert.Contains(list.EnumerateArray(), p => p.GetProperty("id").GetGuid() == pm.GetProperty("id").GetGuid());
        await Ok(await c.PutAsJsonAsync("/api/v1/currency-rates", new { rates = new[] { new { code = "USD", rateToTry = 32.5m, isActive = true } } }));
        var rates = await c.GetFromJsonAsync<JsonElement>("/api/v1/currency-rates");
        Assert.Contains("USD", rates.ToString());
    }

    [Fact]
    public async Task business_profile_and_discount_limit_are_saved()
    {
        var c = await AdminAsync();
        await Ok(await c.PutAsJsonAsync("/api/v1/settings/business", new { name = "Köşe Bakkal", address = "Ankara", phone = "0312", taxOffice = "Çankaya", taxNumber = "1234567890" }));
        Assert.Equal("Köşe Bakkal", (await c.GetFromJsonAsync<JsonElement>("/api/v1/settings/business")).GetProperty("name").GetString());
        await Ok(await c.PutAsJsonAsync("/api/v1/settings/reporting", new { businessDayStart = "04:00", blindClose = true, maxCashierDiscountPercent = 15m }));
        var limit = await Ok(await c.GetAsync("/api/v1/settings/discount-limit"));
        Assert.Contains("15", limit.ToString());

        // The limit holds a cashier at the till, and the receipt prints the business header.
        await Ok(await c.PutAsJsonAsync("/api/v1/settings/business", new { name = "Ege Market", address = "Izmir Alsancak", phone = "0232 111", taxNumber = "1234567890" }));
        var cashierId = (await Ok(await c.PostAsJsonAsync("/api/v1/users/management", new { fullName = "Kasiyer Yirmibes", username = "kasiyer25", role = "Cashier", pin = "1357", canEnterStock = false }))).GetProperty("id").GetGuid();
        var till = await app.LoginAsync("till-limit-cashier", pin: "1357", userId: cashierId);
        await Ok(await till.PostAsJsonAsync("/api/v1/cash-sessions/open", new { terminalCode = "", openingCash = 0m }));
        await CreateProductAsync(c, "Peynir", 100m, "8690000000250");
        var cheese = await Ok(await c.GetAsync("/api/v1/catalog/products/by-barcode/8690000000250"));
        object Sale(decimal off) => new
        {
            lines = new[] { new { productId = cheese.GetProperty("id").GetGuid(), unitId = cheese.GetProperty("unitId").GetGuid(), taxId = Tax, productName = "Peynir", unitPrice = 100m, quantity = 1m, lineDiscount = off } },
            payments = new[] { new { method = "Cash", amount = 100m - off, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid(),
        };
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await till.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", Sale(20m))).StatusCode);
        var saleId = (await Ok(await till.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", Sale(15m)))).GetProperty("saleId").GetGuid();
        var escpos = await Ok(await till.GetAsync($"/api/v1/sales/{saleId}/receipt/escpos"));
        var printed = System.Text.Encoding.Latin1.GetString(Convert.FromBase64String(escpos.GetProperty("base64").GetString()!));
        Assert.Contains("Ege Market", printed);
        Assert.Contains("Izmir Alsancak", printed);
        Assert.Contains("Tel: 0232 111", printed);
    }

    [Fact]
    public async Task panel_modifier_group_and_86_availability()
    {
        var c = await AdminAsync();
        var id = await CreateProductAsync(c, "Tost", 60m, "8690000000035");
        var panel = await Ok(await c.PostAsJsonAsync("/api/v1/catalog/panels", new { name = "Hızlı", sortOrder = 1 }));
        var panelId = panel.GetProperty("id").GetGuid();
        await Ok(await c.PutAsJsonAsync($"/api/v1/catalog/panels/{panelId}/products", new { productIds = new[] { id } }));
        var onPanel = await c.GetFromJsonAsync<JsonElement>($"/api/v1/catalog/products?panelId={panelId}");
        Assert.Equal(id, Assert.Single(onPanel.EnumerateArray()).GetProperty("id").GetGuid());

        var group = await Ok(await c.PostAsJsonAsync("/api/v1/catalog/management/modifier-groups", new
        {
            name = "Ekstra", minSelect = 0, maxSelect = 2, isPortion = false, isActive = true, sortOrder = 1,
            options = new[] { new { name = "Kaşar", priceDelta = 10m }, new { name = "Sucuk", priceDelta = 15m } },
        }));
        var groupId = group.GetProperty("id").GetGuid();
        var attached = await Ok(await c.PutAsJsonAsync($"/api/v1/catalog/management/products/{id}/modifier-groups", new { groupIds = new[] { groupId } }));
        Assert.Equal(groupId, Assert.Single(attached.GetProperty("groupIds").EnumerateArray()).GetGuid());
        Assert.Equal(2, (await c.GetFromJsonAsync<JsonElement>($"/api/v1/catalog/management/modifier-groups/{groupId}")).GetProperty("options").GetArrayLength());
        var till = await SellingRetailTests.OpenTillAsync(app);
        var tost = await Ok(await till.GetAsync("/api/v1/catalog/products/by-barcode/8690000000035"));
        var sold = await Ok(await till.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new
        {
            lines = new[] { new { productId = id, unitId = tost.GetProperty("unitId").GetGuid(), taxId = Tax, productName = "Tost", unitPrice = 60m, quantity = 2m,
                modifierOptionIds = group.GetProperty("options").EnumerateArray().Select(o => o.GetProperty("id").GetGuid()).ToArray() } },
            payments = new[] { new { method = "Cash", amount = 170m, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid(),
        }));
        Assert.Equal(170m, (await Ok(await till.GetAsync($"/api/v1/sales/{sold.GetProperty("saleId").GetGuid()}"))).GetProperty("grandTotal").GetDecimal());

        var r = await c.PutAsJsonAsync($"/api/v1/catalog/products/{id}/availability", new { unavailable = true, untilUtc = DateTime.UtcNow.AddHours(2), reason = "Bitti" });
        Assert.Equal(System.Net.HttpStatusCode.NoContent, r.StatusCode);
        Assert.Contains(id.ToString(), (await c.GetFromJsonAsync<JsonElement>("/api/v1/catalog/unavailable-products")).ToString());
    }

    [Fact]
    public async Task timed_price_rule_is_read_and_charged_at_the_till()
    {
        var c = await AdminAsync();
        var id = await CreateProductAsync(c, "Çay", 20m, "8690000000042");
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul"));
        var minute = now.Hour * 60 + now.Minute;
        await Ok(await c.PostAsJsonAsync("/api/v1/catalog/management/timed-price-rules", new
        { name = "Happy", daysMask = 127, startMinute = (minute + 1380) % 1440, endMinute = (minute + 60) % 1440, productId = id, discountPercent = 25m, isActive = true }));
        var item = await Ok(await c.GetAsync("/api/v1/catalog/products/by-barcode/8690000000042"));
        Assert.Equal(15m, item.GetProperty("price").GetDecimal());
        Assert.Equal(20m, item.GetProperty("regularPrice").GetDecimal());
        var till = await SellingRetailTests.OpenTillAsync(app);
        var sold = await Ok(await till.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new
        {
            lines = new[] { SellingRetailTests.Line(item, 2) },
            payments = new[] { new { method = "Cash", amount = 30m, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid(),
        }));
        Assert.Equal(30m, (await Ok(await till.GetAsync($"/api/v1/sales/{sold.GetProperty("saleId").GetGuid()}"))).GetProperty("grandTotal").GetDecimal());
    }
}
