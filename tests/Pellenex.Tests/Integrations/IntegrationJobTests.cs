/*
 * Integration jobs run end to end against the stub server. An order placed on the stub is pulled
 * in by one sync round, accepted or rejected through the API, and the resulting command reaches
 * the platform on the next round. Availability is pushed to the platform. Mikro stock cards and
 * accounts come in through background runs that the tests poll, and a sale with its refund is
 * exported. All tests share one licensed app and one stub server, so each uses its own supplier
 * id, SKU or tax number to keep its data apart.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Pellenex.Integrations.Platform.Orders;
using Pellenex.Integrations.Trendyol.Orders;
using Pellenex.Integrations.Yemeksepeti.Orders;
using Xunit;

namespace Pellenex.Tests.Integrations;

/// <summary>Issue 7: an order placed at a stand-in is pulled into the order box by one round of the platform worker, and accept reaches the platform.</summary>
[Collection(StubCollection.Name)]
public class IntegrationJobTests(StubbedLicensedApp app, StubServer stubs) : IClassFixture<StubbedLicensedApp>
{
    [Fact]
    public async Task Trendyol_package_is_pulled_into_an_order_and_accept_marks_it_picked()
    {
        var admin = await Api.SellingRetailTests.OpenTillAsync(app); // a card-paid order is paid into the open shift
        // A supplier id used only by this test.
        await Integration.SaveTrendyolAsync(admin, "uctan-1");
        // Creates product TY-LHM and maps the platform product id TY-LHM to it, so the pulled line
        // shows as mapped.
        await MappedProductAsync(admin, "trendyol", "TY-LHM");
        // The line's two package items become quantity 2, and each carries a modifier of 5: 2 ×
        // (70 + 5) = 150, matching totalPrice.
        var placed = await stubs.Http.PostAsJsonAsync("/test/trendyol/suppliers/uctan-1/packages", new
        {
            orderNumber = "TY-1001", orderCode = "K1", totalPrice = 150, payment = new { paymentType = "PAY_WITH_CARD" },
            customer = new { firstName = "Ayşe", lastName = "Yılmaz" },
            lines = new[] { new { productId = "TY-LHM", name = "Lahmacun", price = 70, items = new[] { new { packageItemId = "i1" }, new { packageItemId = "i2" } },
                modifierProducts = new[] { new { name = "Bol acı", price = 5 } } } },
        }).OkJsonAsync();

        // One sync round pulls the package into the order box.
        await RoundAsync<TrendyolSyncService>();
        var order = Assert.Single((await admin.GetFromJsonAsync<JsonElement>("/api/v1/integrations/trendyol/orders")).EnumerateArray());
        Assert.Equal("TY-1001", order.GetProperty("code").GetString());
        Assert.Equal(150m, order.GetProperty("platformTotal").GetDecimal());
        var item = order.GetProperty("items").EnumerateArray().Single();
        Assert.True(item.GetProperty("mapped").GetBoolean());
        Assert.Equal(2m, item.GetProperty("quantity").GetDecimal());

        // Accepting turns the order into a sale, which the test expects to be fully paid.
        var accepted = await admin.PostAsJsonAsync($"/api/v1/integrations/trendyol/orders/{order.GetProperty("id").GetGuid()}/accept", new { }).OkJsonAsync();
        var sale = await admin.GetFromJsonAsync<JsonElement>($"/api/v1/sales/{accepted.GetProperty("saleId").GetGuid()}");
        Assert.Equal("Paid", sale.GetProperty("status").GetString());
        Assert.Equal(150m, sale.GetProperty("grandTotal").GetDecimal()); // the modifier's 5 per item is in the sale
        // The next round sends the accept to the platform, where the stub records the package as
        // Picking.
        await RoundAsync<TrendyolSyncService>();
        // Reads the package back through the stub's own route, using the basic credentials the
        // integration was saved with.
        using var req = new HttpRequestMessage(HttpMethod.Get, $"/trendyol/order/meal/suppliers/uctan-1/packages/{placed.GetProperty("id").GetString()}");
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("anahtar:sir")));
        var package = await stubs.Http.SendAsync(req).OkJsonAsync();
        Assert.Equal("Picking", package.GetProperty("packageStatus").GetString());
    }

    [Fact]
    public async Task Trendyol_availability_set_on_a_mapped_product_reaches_the_platform()
    {
        var admin = await app.LoginAdminAsync();
        await Integration.SaveTrendyolAsync(admin, "musaitlik-1");
        // The mapping uses a remote code that differs from the SKU, so the push has to send the
        // mapped code.
        var productId = await ProductAsync(admin, "TY-AYRAN");
        await admin.PostAsJsonAsync("/api/v1/integrations/trendyol/mappings", new { remoteCode = "TY-AYR", productId }).OkJsonAsync();
        // Marking the product unavailable is expected to reach the platform as PASSIVE.
        await admin.PostAsJsonAsync($"/api/v1/integrations/trendyol/products/{productId}/availability", new { available = false }).OkJsonAsync();

        // Only the availability step of a round: a second package pull of the branch within the poll interval would be gated.
        await Integration.InScopeAsync(app, async sp =>
        {
            // Dispatches availability for every active branch inside the admin scope. The lambda
            // returns 0 only because InScopeAsync needs a result.
            foreach (var branch in await sp.GetRequiredService<Pellenex.Integrations.Trendyol.TrendyolChannel>().ListActiveBranchesAsync(default))
                await sp.GetRequiredService<TrendyolSyncService>().DispatchAvailabilityAsync(branch);
            return 0;
        });
        var row = Assert.Single((await admin.GetFromJsonAsync<JsonElement>("/api/v1/integrations/trendyol/products/availability")).EnumerateArray());
        // The local availability row records the dispatch as sent.
        Assert.Equal("sent", row.GetProperty("status").GetString());
        var pushed = await stubs.Http.GetFromJsonAsync<JsonElement>("/test/trendyol/suppliers/musaitlik-1/products");
        Assert.Equal("PASSIVE", pushed.GetProperty("TY-AYR").GetString());
    }

    [Fact]
    public async Task Yemeksepeti_relay_events_become_orders_one_rejected_one_accepted_through_the_order_box()
    {
        var admin = await Api.SellingRetailTests.OpenTillAsync(app);
        // Saving and testing the relay confirms the store key before any events are posted.
        Assert.True((await Integration.SaveAndTestYemeksepetiAsync(admin, "magaza-anahtari")).GetProperty("ok").GetBoolean());
        await MappedProductAsync(admin, "yemeksepeti", "YS-PIDE");
        // Two order events keyed by token; each code is YS- plus the token, which is how the
        // orders are found below.
        foreach (var token in new[] { "ys-tok-1", "ys-tok-2" })
            await stubs.Http.PostAsJsonAsync("/test/yemeksepeti/events", new
            {
                type = "order",
                payload = new
                {
                    token, code = "YS-" + token, shortCode = "P1", expeditionType = "pickup",
                    customer = new { firstName = "Mehmet", lastName = "K" }, payment = new { status = "paid", type = "Online" },
                    products = new[] { new { name = "Pide", quantity = 2, paidPrice = 120, remoteCode = "YS-PIDE" } },
                },
            }).OkJsonAsync();

        // One round reads both events from the relay into the order box.
        await RoundAsync<YemeksepetiSyncService>();
        var orders = (await admin.GetFromJsonAsync<JsonElement>("/api/v1/integrations/yemeksepeti/orders")).EnumerateArray()
            .ToDictionary(o => o.GetProperty("code").GetString()!, o => o.GetProperty("id").GetGuid());
        // Reject answers 204 with no body, so the status code is checked directly instead of
        // through OkJsonAsync.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync($"/api/v1/integrations/yemeksepeti/orders/{orders["YS-ys-tok-1"]}/reject", new { reason = "CLOSED", message = "Kapalıyız" })).StatusCode);
        var accepted = await admin.PostAsJsonAsync($"/api/v1/integrations/yemeksepeti/orders/{orders["YS-ys-tok-2"]}/accept", new { prepMinutes = 15 }).OkJsonAsync();
        var sale = await admin.GetFromJsonAsync<JsonElement>($"/api/v1/sales/{accepted.GetProperty("saleId").GetGuid()}");
        Assert.Equal("Paid", sale.GetProperty("status").GetString());
        // The sale is expected to total 120, the line's paidPrice. The quantity of 2 and the local
        // price of 75 would give 150, so paidPrice is taken as the line total.
        Assert.Equal(120m, sale.GetProperty("grandTotal").GetDecimal());
        // The relay stub keeps the last command per token.
        await RoundAsync<YemeksepetiSyncService>(); // sends both commands to the relay
        var relay = (await stubs.Http.GetFromJsonAsync<JsonElement>("/test/yemeksepeti")).GetProperty("orders");
        Assert.Equal(("rejected", "accepted"), (relay.GetProperty("ys-tok-1").GetString(), relay.GetProperty("ys-tok-2").GetString()));
    }

    [Fact]
    public async Task Mikro_stock_pull_reads_the_stock_cards_into_products()
    {
        var admin = await app.LoginAdminAsync();
        // Creating a local product first also creates the default price list if none exists.
        await ProductAsync(admin, "YERLI-1");
        await Integration.SaveMikroAsync(admin);
        // Both cards use unit Adet and tax code 4, which the saved mapping turns into 20%.
        await stubs.Http.PostAsJsonAsync("/test/mikro/tables/STOKLAR", new[] { new { sto_kod = "MK-CAY-1", sto_isim = "Demlik Çay", sto_birim1_ad = "Adet", sto_perakende_vergi = "4" },
            new { sto_kod = "MK-SIMIT-1", sto_isim = "Simit", sto_birim1_ad = "Adet", sto_perakende_vergi = "4" } });
        await stubs.Http.PostAsJsonAsync("/test/mikro/tables/STOK_SATIS_FIYAT_LISTELERI", new object[] { new { sfiyat_stokkod = "MK-CAY-1", sfiyat_fiyati = 25.5m, sfiyat_deposirano = 0 },
            new { sfiyat_stokkod = "MK-SIMIT-1", sfiyat_fiyati = "12,5", sfiyat_deposirano = 0 } }); // a price as Turkish text, comma decimal

        // The pull runs in the background: the route answers 202, and the test then polls the run
        // list.
        Assert.Equal(System.Net.HttpStatusCode.Accepted, (await admin.PostAsync("/api/v1/integrations/mikro/pull", null)).StatusCode);
        JsonElement run;
        // Polls every 200 ms for up to 30 seconds. Because && binds tighter than ||, the loop
        // stops once a stok_cek run exists and is no longer running, or when time runs out.
        for (var until = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
        {
            run = (await admin.GetFromJsonAsync<JsonElement>("/api/v1/integrations/mikro/runs")).EnumerateArray().FirstOrDefault(r => r.GetProperty("kind").GetString() == "stok_cek"); // not a cari run of the same fixture
            if (run.ValueKind == JsonValueKind.Object && run.GetProperty("status").GetString() != "running" || DateTime.UtcNow > until) break;
        }
        // The count is at least one, not exact, because the shared stub table can also hold cards
        // from other tests.
        Assert.True(run.GetProperty("addedCount").GetInt32() >= 1, run.ToString());
        var product = await admin.GetFromJsonAsync<JsonElement>("/api/v1/catalog/products/by-sku/MK-CAY-1");
        Assert.Equal("Demlik Çay", product.GetProperty("name").GetString());
        Assert.Equal(25.5m, product.GetProperty("price").GetDecimal());
        Assert.Equal(12.5m, (await admin.GetFromJsonAsync<JsonElement>("/api/v1/catalog/products/by-sku/MK-SIMIT-1")).GetProperty("price").GetDecimal());
    }

    [Fact]
    public async Task Mikro_cari_pull_links_one_account_to_a_customer_by_tax_number_and_adds_the_second_as_new()
    {
        var admin = await app.LoginAdminAsync();
        await Integration.SaveMikroAsync(admin);
        // Each call triggers a cari pull, then waits until at least the given number of finished
        // cari_cek runs exist, or 30 seconds pass. The count is cumulative, so the second call
        // waits for two runs. It returns the customers that have the test tax number.
        async Task<JsonElement[]> PullCariAsync(int runs)
        {
            Assert.Equal(System.Net.HttpStatusCode.Accepted, (await admin.PostAsync("/api/v1/integrations/mikro/pull-cari", null)).StatusCode);
            for (var until = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
                if ((await admin.GetFromJsonAsync<JsonElement>("/api/v1/integrations/mikro/runs")).EnumerateArray()
                        .Count(r => r.GetProperty("kind").GetString() == "cari_cek" && r.GetProperty("status").GetString() != "running") >= runs || DateTime.UtcNow > until)
                    return [.. (await admin.GetFromJsonAsync<JsonElement>("/api/v1/customers")).EnumerateArray().Where(c => c.GetProperty("taxNo").GetString() == "3334445556")];
        }
        // Only the pull sets a tax number: a first pull makes the local customer, and the user then clears its Mikro code.
        await stubs.Http.PostAsJsonAsync("/test/mikro/tables/CARI_HESAPLAR", new[] { new { cari_kod = "120.VKN-1", cari_unvan1 = "Yılmaz Gıda", cari_VergiKimlikNo = "3334445556" } });
        var local = Assert.Single(await PullCariAsync(1));
        // Clearing the external code leaves the customer tied to the account only by its tax
        // number.
        await admin.PutAsJsonAsync($"/api/v1/customers/{local.GetProperty("id").GetGuid()}", new { name = "Yılmaz Gıda", phone = "", creditLimit = 0m, externalCode = (string?)null }).OkJsonAsync();

        await stubs.Http.PostAsJsonAsync("/test/mikro/tables/CARI_HESAPLAR", new[] { new { cari_kod = "120.VKN-2", cari_unvan1 = "Yılmaz Gıda Şube", cari_VergiKimlikNo = "3334445556" } });
        // Both accounts now share the tax number. The first is expected to link back to the
        // existing customer and the second to become a new one, giving exactly two customers. They
        // are sorted before comparing, so their order does not matter.
        var customers = await PullCariAsync(2);
        Assert.Equal("120.VKN-1", customers.Single(c => c.GetProperty("id").GetGuid() == local.GetProperty("id").GetGuid()).GetProperty("externalCode").GetString());
        Assert.Equal(["120.VKN-1", "120.VKN-2"], customers.Select(c => c.GetProperty("externalCode").GetString()).Order());
    }

    [Fact]
    public async Task Mikro_export_sends_a_fully_refunded_sale_and_then_its_refund()
    {
        // An open till is needed for the cash checkout.
        var till = await Api.SellingRetailTests.OpenTillAsync(app);
        await ProductAsync(till, "MK-IADE-1");
        var product = await till.GetFromJsonAsync<JsonElement>("/api/v1/catalog/products/by-sku/MK-IADE-1");
        // A cash sale of one unit at the product's price of 75, paid exactly with no change.
        var sale = await till.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new
        {
            lines = new[] { Api.SellingRetailTests.Line(product, 1) },
            payments = new[] { new { method = "Cash", amount = 75m, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid(),
        }).OkJsonAsync();
        var saleId = sale.GetProperty("saleId").GetGuid();
        var number = (await till.GetFromJsonAsync<JsonElement>($"/api/v1/sales/{saleId}")).GetProperty("number").GetString();
        // The refundable view, found by sale number, gives the sale item id the refund line must
        // name.
        var item = (await till.GetFromJsonAsync<JsonElement>($"/api/v1/sales/by-number/{number}/refundable")).GetProperty("items")[0];
        // Refunding the single unit leaves the sale fully refunded before export is turned on.
        await till.PostAsJsonAsync($"/api/v1/sales/{saleId}/refunds", new
        {
            lines = new[] { new { originalSaleItemId = item.GetProperty("saleItemId").GetGuid(), quantity = 1m } }, reason = "İade", refundMethod = "Cash",
        }).OkJsonAsync();

        // Export is enabled only after the sale and its refund exist; the start time an hour back
        // still covers both.
        await Integration.SaveMikroAsync(till, send: true);
        for (var round = 0; round < 2; round++) // the refund goes in the round after its sale
            await Integration.InScopeAsync(app, sp => sp.GetRequiredService<Pellenex.Integrations.Mikro.Sales.MikroSalesExportService>().RunOnceAsync(Integration.Branch, 50));
        // Both export records of this sale are expected as sent, sorted so their order does not
        // matter.
        var exports = (await till.GetFromJsonAsync<JsonElement>("/api/v1/integrations/mikro/exports")).EnumerateArray()
            .Where(e => e.GetProperty("saleId").GetGuid() == saleId).ToList();
        Assert.Equal(["refund:sent", "sale:sent"], exports.Select(e => $"{e.GetProperty("kind").GetString()}:{e.GetProperty("status").GetString()}").Order());
    }

    /// <summary>A product, mapped to <paramref name="remoteCode"/> through the platform's mapping route.</summary>
    private static async Task MappedProductAsync(HttpClient admin, string platform, string remoteCode) =>
        await admin.PostAsJsonAsync($"/api/v1/integrations/{platform}/mappings", new { remoteCode, productId = await ProductAsync(admin, remoteCode) }).OkJsonAsync();

    /// <summary>
    /// Makes a product with the SKU as its name and code, price 75, the fixed tax id and the adet
    /// unit. It first creates a default price list named Genel when no default exists.
    /// </summary>
    private static async Task<Guid> ProductAsync(HttpClient admin, string sku)
    {
        var lists = await admin.GetFromJsonAsync<JsonElement>("/api/v1/catalog/price-lists");
        if (!lists.EnumerateArray().Any(l => l.GetProperty("isDefault").GetBoolean()))
            await admin.PostAsJsonAsync("/api/v1/catalog/price-lists", new { name = "Genel", isDefault = true }).OkJsonAsync();
        var units = await admin.GetFromJsonAsync<JsonElement>("/api/v1/catalog/units");
        // Matches the unit code case-insensitively, so adet, Adet and ADET all match; First throws
        // if there is none.
        var unitId = units.EnumerateArray().First(u => string.Equals(u.GetProperty("code").GetString(), "adet", StringComparison.OrdinalIgnoreCase)).GetProperty("id").GetGuid();
        var product = await admin.PostAsJsonAsync("/api/v1/catalog/products", new
        {
            name = sku, sku, unitId, taxId = Guid.Parse("00000000-0000-0000-0000-000000000203"),
            isActive = true, price = 75m, barcodes = Array.Empty<string>(),
        }).OkJsonAsync();
        return product.GetProperty("id").GetGuid();
    }

    /// <summary>One round of the platform worker.</summary>
    private Task RoundAsync<TSync>() where TSync : PlatformSyncService =>
        Integration.InScopeAsync(app, async sp => { await sp.GetRequiredService<TSync>().RunOnceAsync(); return 0; });
}
