/*
 * Exercises restaurant flows end to end over HTTP: template setup, kitchen routing, reasoned voids
 * and comps, courier delivery, kiosk orders, recipe stock and costing, and one till day whose
 * figures are cross-checked in the Z report and the shift reports. Ok, Line, Tax,
 * CreateProductAsync and OpenTillAsync come in through the static imports. The private helpers
 * here add a product under a random barcode, open a table with lines, and read a sale's items. All
 * RestaurantServiceTests share one LicensedApp database, so each test opens its own till and
 * filters results by the ids it created. KitchenPrintTests instead reads what its StubServer
 * received on the printer port.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;
using static Pellenex.Tests.Api.CatalogTests;
using static Pellenex.Tests.Api.SellingRetailTests;

namespace Pellenex.Tests.Api;

/// <summary>Restaurant setup, kitchen routing, voids and comps, couriers, kiosk, stock costs; a till day cross-checked in the reports and the Z report. Their modules
/// (Core, Kitchen, Sales, RetailPos, Pos, Kiosk) are granted by no trial, so the class runs with <see cref="LicensedApp"/>.</summary>
public class RestaurantServiceTests(LicensedApp app) : IClassFixture<LicensedApp>
{
    /// <summary>
    /// Creates a product under a random 13-character barcode ("869" plus ten digits) and reads it
    /// back by that barcode. The full product JSON it returns supplies id, unitId, sku, name and
    /// price to Line and the tests. Products from different tests thus get different barcodes in
    /// the shared database, barring a random clash.
    /// </summary>
    private static async Task<JsonElement> ProductAsync(HttpClient c, string name, decimal price)
    {
        var barcode = "869" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        await CreateProductAsync(c, name, price, barcode);
        return await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/{barcode}"));
    }

    /// <summary>
    /// Creates a table with the given code, then sends every line to add-items in one request with
    /// a fresh requestId. It returns that response, which carries saleId and kitchenTickets. Lines
    /// are typed object, so Line results and anonymous lines with extra fields such as
    /// modifierOptionIds can both be passed.
    /// </summary>
    private static async Task<JsonElement> OpenTableAsync(HttpClient c, string code, params object[] lines)
    {
        var table = (await Ok(await c.PostAsJsonAsync("/api/v1/tables/management", new { code, name = "Masa " + code, section = "Salon", capacity = 4 }))).GetProperty("id").GetGuid();
        return await Ok(await c.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new { tableId = table, newLines = lines, requestId = Guid.NewGuid() }));
    }

    private static async Task<JsonElement> ItemsAsync(HttpClient c, Guid saleId) => await Ok(await c.GetAsync($"/api/v1/sales/{saleId}/items"));

    [Fact]
    public async Task readiness_then_template_preview_and_apply()
    {
        var c = await app.LoginAdminAsync();
        var ready = await Ok(await c.GetAsync("/api/v1/setup/restaurant-readiness"));
        Assert.NotEmpty(ready.GetProperty("checks").EnumerateArray());
        // The group count taken before the template lets the test show that the dry run adds
        // nothing and the real apply adds something.
        var groupsBefore = (await c.GetFromJsonAsync<JsonElement>("/api/v1/catalog/management/modifier-groups")).GetArrayLength();
        // The dry run answers with the will-be-added form of the message and must leave the
        // modifier groups as they were.
        var dry = await Ok(await c.PostAsJsonAsync("/api/v1/setup/apply-template", new { template = "Cafe", dryRun = true }));
        Assert.EndsWith("öğe eklenecek.", dry.GetProperty("message").GetString());
        Assert.Equal(groupsBefore, (await c.GetFromJsonAsync<JsonElement>("/api/v1/catalog/management/modifier-groups")).GetArrayLength());
        var applied = await Ok(await c.PostAsJsonAsync("/api/v1/setup/apply-template", new { template = "Cafe", dryRun = false }));
        Assert.EndsWith("öğe eklendi.", applied.GetProperty("message").GetString());
        Assert.True((await c.GetFromJsonAsync<JsonElement>("/api/v1/catalog/management/modifier-groups")).GetArrayLength() > groupsBefore);
        // Bar is not an accepted template, and it is refused with 400 even as a dry run.
        var bad = await c.PostAsJsonAsync("/api/v1/setup/apply-template", new { template = "Bar", dryRun = true });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task product_routed_to_a_station_gets_its_ticket_there()
    {
        var c = await OpenTillAsync(app);
        // The station is created with only a code and a name, yet it must still be listed and
        // accept a routing rule.
        var station = await Ok(await c.PostAsJsonAsync("/api/v1/kitchen/management/stations", new { code = "IZGARA", name = "Izgara" }));
        var stationId = station.GetProperty("id").GetGuid();
        Assert.Contains((await c.GetFromJsonAsync<JsonElement>("/api/v1/kitchen/stations")).EnumerateArray(), s => s.GetProperty("id").GetGuid() == stationId);
        var kofte = await ProductAsync(c, "Köfte", 180m);
        var id = kofte.GetProperty("id").GetGuid();
        await Ok(await c.PutAsJsonAsync($"/api/v1/kitchen/management/routing-rules/product/{id}", new { stationId }));
        Assert.Contains((await c.GetFromJsonAsync<JsonElement>("/api/v1/kitchen/management/routing-rules")).EnumerateArray(),
            r => r.GetProperty("productId").GetGuid() == id && r.GetProperty("stationId").GetGuid() == stationId);
        var add = await OpenTableAsync(c, "K1", Line(kofte, 1));
        // The ticket comes back in the add-items response itself. Assert.Single also proves that
        // the single line produced one ticket.
        Assert.Equal("IZGARA", Assert.Single(add.GetProperty("kitchenTickets").EnumerateArray()).GetProperty("station").GetString());
    }

    [Fact]
    public async Task item_void_comp_and_sale_void_need_a_reason()
    {
        var c = await OpenTillAsync(app);
        var reasons = await Ok(await c.GetAsync("/api/v1/adjustment-reasons?kind=Void"));
        Assert.Contains(reasons.EnumerateArray(), r => r.GetProperty("code").GetString() == "OTHER");
        var (kebab, tea) = (await ProductAsync(c, "Adana", 200m), await ProductAsync(c, "Çay", 10m));
        var saleId = (await OpenTableAsync(c, "V1", Line(kebab, 2), Line(tea, 1))).GetProperty("saleId").GetGuid();
        var items = (await ItemsAsync(c, saleId)).EnumerateArray().ToList();
        var kebabItem = items.Single(i => i.GetProperty("productNameSnapshot").GetString() == "Adana").GetProperty("id").GetGuid();
        var teaItem = items.Single(i => i.GetProperty("productNameSnapshot").GetString() == "Çay").GetProperty("id").GetGuid();

        // A void with reason OTHER but no reasonText is refused with 400. It leaves no adjustment
        // behind, which is why exactly two are counted later.
        var noNote = await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/items/{kebabItem}/void", new { quantity = 1m, reasonCode = "OTHER", stockDisposition = "Restock" });
        Assert.Equal(HttpStatusCode.BadRequest, noNote.StatusCode);
        // Sent but not started: with no disposition chosen the voided Adana goes back to stock (50 - 2 + 1).
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/items/{kebabItem}/void",
            new { quantity = 1m, reasonCode = "OTHER", reasonText = "Yanlış sipariş", requestId = Guid.NewGuid() }));
        Assert.Equal(49m, (await Ok(await c.GetAsync($"/api/v1/catalog/products/{kebab.GetProperty("id").GetGuid()}/detail"))).GetProperty("stock").GetDecimal());
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/items/{teaItem}/complimentary",
            new { reasonCode = "OTHER", reasonText = "Müdavim", requestId = Guid.NewGuid() }));
        // 2 Adana at 200 make 400. One is voided (−200) and the Çay is comped, taking its 10 off,
        // which leaves a grand total of 200.
        Assert.Equal(200m, (await c.GetFromJsonAsync<JsonElement>($"/api/v1/sales/restoran/{saleId}/snapshot")).GetProperty("grandTotal").GetDecimal());
        var adjustments = await Ok(await c.GetAsync($"/api/v1/sales/restoran/{saleId}/adjustments"));
        // The two adjustments are the item void and the comp.
        Assert.Equal(2, adjustments.GetArrayLength());
        Assert.Contains(adjustments.EnumerateArray(), a => a.GetProperty("reasonText").GetString() == "Yanlış sipariş");
        // The kitchen readies the order: the runner's queue carries the one Adana left, not the two first ordered.
        var ticketId = (await c.GetFromJsonAsync<JsonElement>($"/api/v1/sales/{saleId}/kitchen-tickets"))[0].GetProperty("id").GetGuid();
        // The ticket jumps straight to Ready. The runner's queue row for this sale's Adana is
        // expected after that.
        await Ok(await c.PostAsJsonAsync($"/api/v1/kitchen/tickets/{ticketId}/advance", new { newStatus = "Ready" }));
        var queued = (await Ok(await c.GetAsync("/api/v1/kitchen/service-queue"))).EnumerateArray()
            .Single(r => r.GetProperty("saleId").GetGuid() == saleId && r.GetProperty("productName").GetString() == "Adana");
        Assert.Equal(1m, queued.GetProperty("quantity").GetDecimal());

        // Voids the whole bill with the Consumed disposition. The test does not fix the resulting
        // status name. It checks only that the status is no longer Open and that the sale read
        // back agrees.
        var voided = await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/void", new { reasonCode = "OTHER", reasonText = "Müşteri gitti", stockDisposition = "Consumed", requestId = Guid.NewGuid() }));
        Assert.NotEqual("Open", voided.GetProperty("saleStatus").GetString());
        Assert.Equal(voided.GetProperty("saleStatus").GetString(), (await Ok(await c.GetAsync($"/api/v1/sales/{saleId}"))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task delivery_order_goes_out_with_a_courier_who_settles_the_cash()
    {
        var c = await OpenTillAsync(app);
        var courier = (await Ok(await c.PostAsJsonAsync("/api/v1/couriers", new { name = "Mehmet", phone = "05320000000" }))).GetProperty("id").GetGuid();
        Assert.Contains((await c.GetFromJsonAsync<JsonElement>("/api/v1/couriers")).EnumerateArray(), x => x.GetProperty("id").GetGuid() == courier);
        var customer = (await Ok(await c.PostAsJsonAsync("/api/v1/customers", new { name = "Zeynep", phone = "05321112233" }))).GetProperty("id").GetGuid();
        await Ok(await c.PostAsJsonAsync($"/api/v1/customers/{customer}/addresses", new { label = "Ev", address = "Atatürk Cad. No 5", isDefault = true }));
        // With isDefault set, the customer's address list holds exactly this one address.
        var address = Assert.Single((await c.GetFromJsonAsync<JsonElement>($"/api/v1/customers/{customer}/addresses")).EnumerateArray());
        Assert.Equal("Atatürk Cad. No 5", address.GetProperty("address").GetString());

        var pide = await ProductAsync(c, "Pide", 90m);
        // With OnHandover the order is created unpaid, and its total becomes the courier's to
        // collect.
        var saleId = (await Ok(await c.PostAsJsonAsync("/api/v1/sales/orders", new
        {
            requestId = Guid.NewGuid(), serviceType = "Delivery", paymentTiming = "OnHandover", lines = new[] { Line(pide, 1) },
            customerName = "Zeynep", customerPhone = "05321112233", deliveryAddress = "Atatürk Cad. No 5",
        }))).GetProperty("saleId").GetGuid();
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/orders/{saleId}/courier", new { courierId = courier }));
        // The statuses move Ready, then OutForDelivery, in that order, one request each with its
        // own requestId.
        foreach (var status in new[] { "Ready", "OutForDelivery" })
            await Ok(await c.PostAsJsonAsync($"/api/v1/sales/orders/{saleId}/status", new { requestId = Guid.NewGuid(), status }));
        var summary = await Ok(await c.GetAsync("/api/v1/sales/orders/courier-summary"));
        // The summary row is picked by this test's new courier, so toCollectTotal is just the one
        // 90 order even though the database is shared.
        var row = summary.GetProperty("couriers").EnumerateArray().Single(x => x.GetProperty("courierId").GetGuid() == courier);
        Assert.Equal(90m, row.GetProperty("toCollectTotal").GetDecimal());
        // A cash settlement of the listed sale reports one success and leaves the sale Paid.
        var settle = await Ok(await c.PostAsJsonAsync("/api/v1/sales/orders/courier-settle", new { courierId = courier, saleIds = new[] { saleId }, method = "Cash" }));
        Assert.Equal(1, settle.GetProperty("successCount").GetInt32());
        Assert.Equal("Paid", (await Ok(await c.GetAsync($"/api/v1/sales/{saleId}"))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task kiosk_shows_the_menu_and_takes_an_order()
    {
        var c = await OpenTillAsync(app);
        var waffle = await ProductAsync(c, "Waffle", 110m);
        await Ok(await c.PutAsJsonAsync("/api/v1/kiosk/settings", new { enabled = true, welcomeText = "Hoş geldiniz", languages = new[] { "en" } }));
        Assert.True((await Ok(await c.GetAsync("/api/v1/kiosk/settings"))).GetProperty("enabled").GetBoolean());
        // The kiosk menu is read only after this publication is posted, and it is expected to
        // contain the product created just before.
        await Ok(await c.PostAsJsonAsync("/api/v1/catalog/menu-publications", new { note = "Kiosk" }));
        var menu = await Ok(await c.GetAsync("/api/v1/kiosk/menu"));
        Assert.Contains("Waffle", menu.ToString());
        // Flattens the items of every category and expects exactly one Waffle, priced at 110.
        Assert.Equal(110m, menu.GetProperty("categories").EnumerateArray().SelectMany(k => k.GetProperty("items").EnumerateArray())
            .Single(i => i.GetProperty("name").GetString() == "Waffle").GetProperty("price").GetDecimal());
        // Kiosk lines carry only product id and quantity, and the price is taken from the
        // catalogue: 2 × 110 = 220.
        var order = await Ok(await c.PostAsJsonAsync("/api/v1/kiosk/orders", new
        {
            requestId = Guid.NewGuid(), lines = new[] { new { productId = waffle.GetProperty("id").GetGuid(), quantity = 2 } },
        }));
        Assert.Equal(220m, order.GetProperty("grandTotal").GetDecimal());
        Assert.Contains((await c.GetFromJsonAsync<JsonElement>("/api/v1/sales/orders/open")).EnumerateArray(), o => o.GetProperty("saleId").GetGuid() == order.GetProperty("saleId").GetGuid());
    }

    [Fact]
    public async Task recipe_sale_deducts_ingredients_and_restocked_voids_return_them()
    {
        var c = await OpenTillAsync(app);
        var (pide, flour, cheese) = (await ProductAsync(c, "Kaşarlı Pide", 100m), await ProductAsync(c, "Un", 20m), await ProductAsync(c, "Kaşar", 200m));
        // Flour and cheese are looked up later by barcode using each SKU from its fifth character
        // on. The test relies on that tail equalling the product's barcode.
        var (pideId, flourCode, cheeseCode) = (pide.GetProperty("id").GetGuid(), flour.GetProperty("sku").GetString()![4..], cheese.GetProperty("sku").GetString()![4..]);
        // Under the Recipe policy the pide's own stock stays at 50 and its ingredients are
        // deducted instead, as the assertions below show.
        await Ok(await c.PutAsJsonAsync($"/api/v1/catalog/products/{pideId}/consumption-policy", new { consumptionPolicy = "Recipe" }));
        // One pide takes 0.25 flour plus 20% waste, which is 0.3 flour.
        await Ok(await c.PostAsJsonAsync($"/api/v1/catalog/products/{pideId}/recipe", new { yieldQuantity = 1m, lines = new[] { new { ingredientProductId = flour.GetProperty("id").GetGuid(), quantity = 0.25m, wastePercent = 20m } } }));
        var extra = await Ok(await c.PostAsJsonAsync("/api/v1/catalog/management/modifier-groups", new
        { name = "Ekstra", minSelect = 0, maxSelect = 1, isPortion = false, isActive = true, sortOrder = 1, options = new[] { new { name = "Bol kaşar", priceDelta = 10m } } }));
        var option = extra.GetProperty("options")[0].GetProperty("id").GetGuid();
        // Choosing the option adds 0.05 cheese per pide through the option's own recipe line.
        await Ok(await c.PutAsJsonAsync($"/api/v1/catalog/modifier-options/{option}/recipe-lines", new { lines = new[] { new { ingredientProductId = cheese.GetProperty("id").GetGuid(), quantity = 0.05m, sortOrder = 0 } } }));
        await Ok(await c.PutAsJsonAsync($"/api/v1/catalog/management/products/{pideId}/modifier-groups", new { groupIds = new[] { extra.GetProperty("id").GetGuid() } }));
        // These purchase prices, 20 for flour and 100 for cheese, are what the consumption cost is
        // priced at.
        await Ok(await c.PatchAsJsonAsync($"/api/v1/catalog/products/{flour.GetProperty("id").GetGuid()}/inline", new { purchasePrice = 20m }));
        await Ok(await c.PatchAsJsonAsync($"/api/v1/catalog/products/{cheese.GetProperty("id").GetGuid()}/inline", new { purchasePrice = 100m }));
        async Task<decimal> StockAsync(string? code) => (await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/{code}"))).GetProperty("stockQuantity").GetDecimal();

        var saleId = (await OpenTableAsync(c, "R20", new { productId = pideId, unitId = pide.GetProperty("unitId").GetGuid(), taxId = Tax, productName = "Kaşarlı Pide", unitPrice = 100m, quantity = 3m, modifierOptionIds = new[] { option } })).GetProperty("saleId").GetGuid();
        // Three pides with the option: flour 50 − 3 × 0.3 = 49.1, cheese 50 − 3 × 0.05 = 49.85,
        // and the pide itself unchanged at 50.
        Assert.Equal((49.1m, 49.85m, 50m), (await StockAsync(flourCode), await StockAsync(cheeseCode), (await Ok(await c.GetAsync($"/api/v1/catalog/products/{pideId}/detail"))).GetProperty("stock").GetDecimal()));
        var cost = Assert.Single((await Ok(await c.GetAsync($"/api/v1/sales/{saleId}/consumption"))).GetProperty("lines").EnumerateArray());
        // The cost is 0.9 flour × 20 + 0.15 cheese × 100 = 33. Both ingredients have a price, so
        // no cost is unknown, and the recipe is on version 1.
        Assert.Equal((33m, false, 1), (cost.GetProperty("knownCostTotal").GetDecimal(), cost.GetProperty("hasUnknownCost").GetBoolean(), cost.GetProperty("recipeVersion").GetInt32()));
        var item = (await ItemsAsync(c, saleId))[0].GetProperty("id").GetGuid();
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/items/{item}/void", new { quantity = 1m, reasonCode = "OTHER", reasonText = "Fazla", stockDisposition = "Restock", requestId = Guid.NewGuid() }));
        // Restocking one voided pide returns 0.3 flour and 0.05 cheese, giving 49.4 and 49.9.
        Assert.Equal((49.4m, 49.9m), (await StockAsync(flourCode), await StockAsync(cheeseCode)));
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/void", new { reasonCode = "OTHER", reasonText = "Gitti", stockDisposition = "Restock", requestId = Guid.NewGuid() }));
        // The bill void with Restock returns the last two pides' 0.6 flour and 0.1 cheese, so both
        // are back at 50.
        Assert.Equal((50m, 50m), (await StockAsync(flourCode), await StockAsync(cheeseCode)));
    }

    [Fact]
    public async Task production_and_waste_move_stock_at_the_invoice_cost_and_reports_read_them()
    {
        var c = await OpenTillAsync(app);
        // The barcodes are kept here because stock is read by barcode later. CreateProductAsync's
        // return value is used directly as each product's id.
        var (flourCode, pideCode) = ("869" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999), "869" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999));
        var (flour, pide) = (await CreateProductAsync(c, "Buğday Unu", 30m, flourCode), await CreateProductAsync(c, "Kıymalı Pide", 90m, pideCode));
        var supplier = (await Ok(await c.PostAsJsonAsync("/api/v1/suppliers", new { name = "Değirmen", phone = "5551112233", taxNo = "1234567890" }))).GetProperty("id").GetGuid();
        // Ten flour at 22 with 10% tax included give a net unit cost of 22 / 1.10 = 20.
        await Ok(await c.PostAsJsonAsync("/api/v1/purchase-invoices", new
        {
            supplierId = supplier, invoiceNo = "F-9", invoiceDate = OperationsApi.Today, isOnAccount = false, taxInclusive = true,
            lines = new[] { new { productId = flour, quantity = 10m, unitCost = 22m, taxRate = 0.10m } },
        }));
        await Ok(await c.PutAsJsonAsync($"/api/v1/catalog/products/{pide}/consumption-policy", new { consumptionPolicy = "Recipe" }));
        // Yield 2 means one flour makes two pides, with no waste.
        await Ok(await c.PostAsJsonAsync($"/api/v1/catalog/products/{pide}/recipe", new { yieldQuantity = 2m, lines = new[] { new { ingredientProductId = flour, quantity = 1m, wastePercent = 0m } } }));
        // Quantity 3 uses 3 flour and makes 3 × 2 = 6 pides. The cost is 3 × 20 = 60, or 10 a
        // pide.
        var run = await Ok(await c.PostAsJsonAsync("/api/v1/stock/production", new { requestId = Guid.NewGuid(), productId = pide, quantity = 3m }));
        Assert.Equal(6m, run.GetProperty("producedQuantity").GetDecimal());
        Assert.Equal(60m, run.GetProperty("totalCost").GetDecimal());
        // asRecipe wastes 2 pides as their ingredients: 1 flour at 20 = 20. The pide count itself
        // is not reduced.
        var waste = await Ok(await c.PostAsJsonAsync("/api/v1/stock/waste", new { requestId = Guid.NewGuid(), productId = pide, quantity = 2m, reasonCode = "Damaged", asRecipe = true }));
        Assert.Equal(20m, waste.GetProperty("totalCost").GetDecimal());
        var pideRow = await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/{pideCode}"));
        var table = (await Ok(await c.PostAsJsonAsync("/api/v1/tables/management", new { code = "P1", name = "Masa P1", section = "Salon", capacity = 4 }))).GetProperty("id").GetGuid();
        var sale = (await Ok(await c.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new { tableId = table, newLines = new[] { Line(pideRow, 1) }, requestId = Guid.NewGuid() }))).GetProperty("saleId").GetGuid();
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{sale}/close-payment", new { payments = new[] { new { method = "Card", amount = 90m, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid() }));
        // Flour: 50 opening + 10 bought − 3 produced − 1 wasted − 0.5 for the one pide sold =
        // 55.5.
        Assert.Equal(55.5m, (await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/{flourCode}"))).GetProperty("stockQuantity").GetDecimal());
        // Pide: 50 + 6 produced = 56. The waste and the sale took flour, not pide.
        Assert.Equal(56m, (await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/{pideCode}"))).GetProperty("stockQuantity").GetDecimal());

        var day = OperationsApi.Today;
        var moves = (await Ok(await c.GetAsync($"/api/v1/reports/stock-movements?from={day}&to={day}&productId={pide}"))).GetProperty("movements");
        var made = moves.EnumerateArray().Single(m => m.GetProperty("type").GetString() == "ProductionIn");
        // The ProductionIn movement shows 6 pides at 60 / 6 = 10 each.
        Assert.Equal((6m, 10m), (made.GetProperty("quantity").GetDecimal(), made.GetProperty("unitCost").GetDecimal()));
        var report = await Ok(await c.GetAsync($"/api/v1/reports/portion-cost?from={day}&to={day}&tz=Europe/Istanbul"));
        Assert.Equal(60m, report.GetProperty("totals").GetProperty("productionCost").GetDecimal());
        Assert.Equal(20m, report.GetProperty("totals").GetProperty("wasteCost").GetDecimal());
        var sold = report.GetProperty("products").EnumerateArray().Single(r => r.GetProperty("productId").GetGuid() == pide);
        // The one pide sold is costed at 0.5 flour × 20 = 10.
        Assert.Equal((1m, 10m), (sold.GetProperty("soldQuantity").GetDecimal(), sold.GetProperty("consumptionCost").GetDecimal()));
    }

    [Fact]
    public async Task reports_of_one_till_day_match_its_sales()
    {
        var c = await OpenTillAsync(app);
        // The session and terminal ids of this till scope the shift reports and the Z report
        // below.
        var sessionId = (await Ok(await c.GetAsync("/api/v1/cash-sessions/current"))).GetProperty("sessionId").GetGuid();
        var terminalId = (await Ok(await c.GetAsync("/api/v1/pos/terminals/current"))).GetProperty("terminalId").GetGuid();
        var tax10 = Guid.NewGuid();
        await using (var conn = new Npgsql.NpgsqlConnection(app.ConnectionString))
        {
            await conn.OpenAsync();
            // Adds a tax-inclusive 10% rate straight into the database. The new row takes its
            // tenant_id from an existing taxes row.
            var cmd = new Npgsql.NpgsqlCommand("INSERT INTO taxes (id, tenant_id, name, code, rate, is_inclusive, created_at_utc, updated_at_utc) SELECT @id, tenant_id, 'KDV %10', 'KDV10', 0.10, true, now(), now() FROM taxes LIMIT 1", conn);
            cmd.Parameters.AddWithValue("id", tax10);
            await cmd.ExecuteNonQueryAsync();
        }
        var (kebab, ayran) = (await ProductAsync(c, "Kebap", 100m), await ProductAsync(c, "Ayran", 50m));
        // L builds a line from product JSON with an explicit tax id and an optional line discount.
        object L(JsonElement p, decimal q, Guid tax, decimal disc = 0m) => new { productId = p.GetProperty("id").GetGuid(), unitId = p.GetProperty("unitId").GetGuid(), taxId = tax, productName = p.GetProperty("name").GetString(), unitPrice = p.GetProperty("price").GetDecimal(), quantity = q, lineDiscount = disc };
        var t20 = Guid.Parse(Tax);
        // Sale 1: 2 Kebap at 100 less a 20 line discount, plus 2 Ayran at 50, less a 28 cart
        // discount, comes to 252 in cash. The Ayran line's 90.67 matches the 28 split 200:100 over
        // the undiscounted lines (9.33 to Ayran), which leaves Kebap at 161.33.
        var s1 = (await Ok(await c.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new { lines = new[] { L(kebab, 2, t20, 20m), L(ayran, 2, tax10) }, cartDiscount = 28m,
            payments = new[] { new { method = "Cash", amount = 252m, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid() }))).GetProperty("saleId").GetGuid();
        await Ok(await c.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new { lines = new[] { L(kebab, 1, t20) },
            payments = new[] { new { method = "Card", amount = 100m, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid() }));
        var ayranItem = (await ItemsAsync(c, s1)).EnumerateArray().Single(i => i.GetProperty("productNameSnapshot").GetString() == "Ayran").GetProperty("id").GetGuid();
        // Refunds one of sale 1's two Ayran in cash.
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/{s1}/refunds", new { lines = new[] { new { originalSaleItemId = ayranItem, quantity = 1m } }, reason = "Bozuk", refundMethod = "Cash" }));
        var table = (await Ok(await c.PostAsJsonAsync("/api/v1/tables/management", new { code = "R1", name = "Masa R1", section = "Salon", capacity = 4 }))).GetProperty("id").GetGuid();
        var s3 = (await Ok(await c.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new { tableId = table, newLines = new[] { L(kebab, 3, t20), L(ayran, 2, tax10) }, requestId = Guid.NewGuid() }))).GetProperty("saleId").GetGuid();
        var items = (await ItemsAsync(c, s3)).EnumerateArray().ToList();
        Guid Item(string n) => items.Single(i => i.GetProperty("productNameSnapshot").GetString() == n).GetProperty("id").GetGuid();
        // Voids one Kebap (100) and comps the whole Ayran line (2 × 50), then takes 20 off the
        // bill.
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{s3}/items/{Item("Kebap")}/void", new { quantity = 1m, reasonCode = "OTHER", reasonText = "Yanlış", stockDisposition = "Restock", requestId = Guid.NewGuid() }));
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{s3}/items/{Item("Ayran")}/complimentary", new { reasonCode = "OTHER", reasonText = "İkram", requestId = Guid.NewGuid() }));
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{s3}/discount", new { mode = "Amount", value = 20m, reason = "Müdavim", requestId = Guid.NewGuid() }));
        // 2 Kebap at 100, less the 20 discount, give 180. The comped Ayran adds nothing.
        Assert.Equal(180m, (await c.GetFromJsonAsync<JsonElement>($"/api/v1/sales/restoran/{s3}/snapshot")).GetProperty("grandTotal").GetDecimal());
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{s3}/close-payment", new { payments = new[] { new { method = "Cash", amount = 80m, changeGiven = 0m, terminalRef = "" }, new { method = "Card", amount = 100m, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid() }));
        // A 15 card tip added after payment. It is reported apart from the sales.
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{s3}/tips", new { tips = new[] { new { method = "Card", amount = 15m } }, requestId = Guid.NewGuid() }));

        // A second till's sale stays out of this shift's reports and this terminal's Z report.
        var c2 = await OpenTillAsync(app);
        // This 300 card sale on a second till must show up in none of the figures below.
        await Ok(await c2.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new { lines = new[] { L(kebab, 3, t20) },
            payments = new[] { new { method = "Card", amount = 300m, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid() }));

        // Sales 252 cash, 100 card, 180 (80 cash + 100 card); refund 45.34 cash (half of the discounted Ayran line 90.67).
        var d = OperationsApi.Today;
        var q = $"from={d}&to={d}&cashSessionId={sessionId}";
        var z = await Ok(await c.GetAsync($"/api/v1/reports/end-of-day?date={d}&terminalId={terminalId}"));
        var sum = z.GetProperty("summary");
        // Cash is 252 + 80 = 332 and card 100 + 100 = 200, so net is 532 − 45.34 = 486.66 over
        // three receipts. drawerExpected is 100 above the net cash of 332 − 45.34 = 286.66, an
        // amount none of these sales supply.
        Assert.Equal((332m, 200m, 45.34m, 486.66m, 3, 386.66m), (sum.GetProperty("cash").GetDecimal(), sum.GetProperty("card").GetDecimal(),
            sum.GetProperty("refunds").GetDecimal(), sum.GetProperty("net").GetDecimal(), sum.GetProperty("receiptCount").GetInt32(), sum.GetProperty("drawerExpected").GetDecimal()));
        // At 10%, Ayran is 90.67 − 45.34 = 45.33, giving tax 4.12 and base 41.21. At 20%, Kebap is
        // 161.33 + 100 + 180 = 441.33, giving tax 73.555, shown as 73.56, with the base 367.77 as
        // the remainder. The rows come in rising rate order.
        Assert.Equal(new[] { (0.10m, 41.21m, 4.12m), (0.20m, 367.77m, 73.56m) }, z.GetProperty("tax").EnumerateArray()
            .Select(t => (t.GetProperty("rate").GetDecimal(), t.GetProperty("base").GetDecimal(), t.GetProperty("tax").GetDecimal())));
        Assert.Equal(15m, z.GetProperty("tips").GetProperty("card").GetDecimal());
        // The ESC/POS bytes arrive as base64 and are read as Latin-1, so each byte maps to one
        // character. Amounts on the print use a decimal comma.
        var print = System.Text.Encoding.Latin1.GetString(Convert.FromBase64String((await Ok(await c.GetAsync($"/api/v1/reports/end-of-day/escpos?date={d}&terminalId={terminalId}"))).GetProperty("base64").GetString()!));
        Assert.Contains("%10 matrah 41,21                      4,12", print);
        // The card total on the print includes the tip: 200 + 15 = 215,00.
        Assert.Contains("Kart toplami (bahsis dahil)         215,00", print);

        var sales = await Ok(await c.GetAsync($"/api/v1/reports/sales?{q}"));
        // Revenue is 252 + 100 + 180 = 532 from three sales, counted before the refund.
        Assert.Equal((532m, 3, 332m, 200m), (sales.GetProperty("totalRevenue").GetDecimal(), sales.GetProperty("salesCount").GetInt32(), sales.GetProperty("cashSplit").GetDecimal(), sales.GetProperty("cardSplit").GetDecimal()));
        // The payments report takes off the refund (532 − 45.34), matching the Z report's net.
        Assert.Equal(486.66m, (await Ok(await c.GetAsync($"/api/v1/reports/payments?{q}"))).GetProperty("netRevenue").GetDecimal());
        var tax = await Ok(await c.GetAsync($"/api/v1/reports/tax?{q}"));
        // Unlike the Z report, the tax report keeps the refunded Ayran. Its 10% row is the whole
        // 90.67 line (82.43 + 8.24), so base plus tax comes to the 532 revenue.
        Assert.Equal((450.20m, 81.80m), (tax.GetProperty("totalBase").GetDecimal(), tax.GetProperty("totalTax").GetDecimal()));
        // The CSV uses semicolons and a decimal point. Carriage returns are stripped so either
        // line ending compares equal.
        Assert.Equal("KDV Oranı;Matrah;KDV\n0.10;82.43;8.24\n0.20;367.77;73.56\nToplam;450.20;81.80", (await c.GetStringAsync($"/api/v1/reports/tax/csv?{q}")).Replace("\r", "").Trim());
        var exceptions = (await Ok(await c.GetAsync($"/api/v1/reports/exceptions?{q}"))).GetProperty("summary");
        // The void amount is the one Kebap at 100. The comp amount is two Ayran at 50.
        Assert.Equal((100m, 100m), (exceptions.GetProperty("voidAmount").GetDecimal(), exceptions.GetProperty("compAmount").GetDecimal()));
        // The shift-scoped report needs no period: the session alone selects it.
        var shiftOnly = (await Ok(await c.GetAsync($"/api/v1/reports/exceptions?cashSessionId={sessionId}"))).GetProperty("summary");
        // The session id alone gives the same totals as the dated query.
        Assert.Equal((100m, 100m), (shiftOnly.GetProperty("voidAmount").GetDecimal(), shiftOnly.GetProperty("compAmount").GetDecimal()));
    }
}

/// <summary>Kitchen printing against the printer stand-in: one order split over two stations and the default one.</summary>
[Collection(Pellenex.Tests.Integrations.StubCollection.Name)]
public class KitchenPrintTests(Pellenex.Tests.Integrations.StubbedLicensedApp app, Pellenex.Tests.Integrations.StubServer stubs)
    : IClassFixture<Pellenex.Tests.Integrations.StubbedLicensedApp>
{
    [Fact]
    public async Task two_stations_print_on_their_printers_with_fallback_and_none()
    {
        var c = await OpenTillAsync(app);
        // This local ProductAsync prices every product at 50 and returns its id together with its
        // JSON.
        async Task<(Guid Id, JsonElement Product)> ProductAsync(string name)
        {
            var barcode = "869" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
            await CreateProductAsync(c, name, 50m, barcode);
            var p = await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/{barcode}"));
            return (p.GetProperty("id").GetGuid(), p);
        }
        var grill = (await Ok(await c.PostAsJsonAsync("/api/v1/kitchen/management/stations", new { code = "IZGARA", name = "Izgara", isActive = true }))).GetProperty("id").GetGuid();
        var bar = (await Ok(await c.PostAsJsonAsync("/api/v1/kitchen/management/stations", new { code = "BAR", name = "Bar", isActive = true }))).GetProperty("id").GetGuid();
        // SICAK is the default station. Su has neither a product rule nor a category rule, so it
        // lands there.
        await Ok(await c.PostAsJsonAsync("/api/v1/kitchen/management/stations", new { code = "SICAK", name = "Sicak", isActive = true, isDefault = true }));
        var (kofte, ayran, su) = (await ProductAsync("Kofte"), await ProductAsync("Ayran"), await ProductAsync("Su"));
        await Ok(await c.PutAsJsonAsync($"/api/v1/kitchen/management/routing-rules/product/{kofte.Id}", new { stationId = grill }));
        // Relies on a category named Kat-Ayran that holds the Ayran product, so Ayran reaches BAR
        // through its category rule.
        var category = (await c.GetFromJsonAsync<JsonElement>("/api/v1/catalog/categories")).EnumerateArray().Single(k => k.GetProperty("name").GetString() == "Kat-Ayran").GetProperty("id").GetGuid();
        await Ok(await c.PutAsJsonAsync($"/api/v1/kitchen/management/routing-rules/category/{category}", new { stationId = bar }));

        // Binding to port 0 lets the system pick a free port. Once the listener stops, connections
        // to that port are refused, which gives the bar printer an address it cannot reach.
        using var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var deadPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // The grill printer points at StubServer.PrinterPort, whose received data /test/printer
        // lists.
        var grillPrinter = (await Ok(await c.PostAsJsonAsync("/api/v1/printing/printers", new { name = "Izgara Yazici", role = "Kitchen", transport = "Network", target = "127.0.0.1", port = Pellenex.Tests.Integrations.StubServer.PrinterPort, stationId = grill }))).GetProperty("id").GetGuid();
        var barPrinter = (await Ok(await c.PostAsJsonAsync("/api/v1/printing/printers", new { name = "Bar Yazici", role = "Kitchen", transport = "Network", target = "127.0.0.1", port = deadPort, stationId = bar }))).GetProperty("id").GetGuid();
        // The grill printer is set as the bar printer's fallback.
        await Ok(await c.PutAsJsonAsync($"/api/v1/printing/printers/{barPrinter}/fallback", new { fallbackPrinterId = grillPrinter }));

        var table = (await Ok(await c.PostAsJsonAsync("/api/v1/tables/management", new { code = "KP1", name = "Masa KP1", section = "Salon", capacity = 4 }))).GetProperty("id").GetGuid();
        var add = await Ok(await c.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new { tableId = table, newLines = new[] { Line(kofte.Product, 2), Line(ayran.Product, 1), Line(su.Product, 1) }, requestId = Guid.NewGuid() }));
        var tickets = add.GetProperty("kitchenTickets").EnumerateArray().ToDictionary(t => t.GetProperty("station").GetString()!, t => t.GetProperty("printStatus").GetString());
        // Right after add-items the routed tickets are only Queued. SICAK has no printer bound, so
        // its ticket is NoPrinter at once.
        Assert.Equal(new Dictionary<string, string?> { ["IZGARA"] = "Queued", ["BAR"] = "Queued", ["SICAK"] = "NoPrinter" }, tickets);
        var board = await Ok(await c.GetAsync("/api/v1/kitchen/open-tickets?station=BAR&includeItems=true"));
        // The BAR board holds just this sale's ticket, with Ayran as its single item.
        var barTicket = Assert.Single(board.GetProperty("tickets").EnumerateArray());
        Assert.Equal("Bar", barTicket.GetProperty("stationName").GetString());
        Assert.Equal("Ayran", Assert.Single(barTicket.GetProperty("items").EnumerateArray()).GetProperty("productNameSnapshot").GetString());

        // The bar printer refuses twice, is marked down, and its ticket goes to the grill printer under a notice.
        string[] slips = [];
        var jobs = new Dictionary<string, JsonElement>();
        // Polls every 300 ms for up to 40 seconds, because printing goes on after add-items has
        // answered. It stops once two slips have reached the grill port and both the BAR and
        // IZGARA jobs are Sent.
        for (var until = DateTime.UtcNow.AddSeconds(40); DateTime.UtcNow < until; await Task.Delay(300))
        {
            // Keeps only data sent to the grill printer's port, decoded as Latin-1, and only slips
            // that name table KP1.
            slips = (await stubs.Http.GetFromJsonAsync<JsonElement>("/test/printer")).EnumerateArray()
                .Where(j => j.GetProperty("port").GetInt32() == Pellenex.Tests.Integrations.StubServer.PrinterPort)
                .Select(j => Encoding.Latin1.GetString(Convert.FromBase64String(j.GetProperty("base64").GetString()!)))
                .Where(s => s.Contains("KP1")).ToArray();
            // Kitchen ticket jobs keyed by station code. Each station has one such job at this
            // point.
            jobs = (await Ok(await c.GetAsync("/api/v1/printing/jobs"))).EnumerateArray().Where(j => j.GetProperty("kind").GetString() == "KitchenTicket")
                .ToDictionary(j => j.GetProperty("stationCode").GetString()!);
            if (slips.Length == 2 && jobs["BAR"].GetProperty("status").GetString() == "Sent" && jobs["IZGARA"].GetProperty("status").GetString() == "Sent") break;
        }
        Assert.Equal(2, slips.Length);
        // The grill's own slip holds Kofte alone, without the notice that marks a fallback print.
        Assert.Single(slips, s => s.Contains("Kofte") && !s.Contains("Ayran") && !s.Contains("ASIL YAZICI"));
        // The bar's slip was printed on the grill printer and carries the notice naming the bar
        // printer.
        Assert.Single(slips, s => s.Contains("Ayran") && s.Contains("ASIL YAZICI: BAR YAZICI"));
        Assert.Equal(("Sent", grillPrinter), (jobs["IZGARA"].GetProperty("status").GetString(), jobs["IZGARA"].GetProperty("printerId").GetGuid()));
        // The BAR job records the grill printer that printed it and the bar printer it fell back
        // from.
        Assert.Equal(("Sent", grillPrinter, barPrinter), (jobs["BAR"].GetProperty("status").GetString(), jobs["BAR"].GetProperty("printerId").GetGuid(), jobs["BAR"].GetProperty("fallbackFromPrinterId").GetGuid()));
        // SICAK's job has a JSON null printerId and no print status beyond NoPrinter.
        Assert.Equal(JsonValueKind.Null, jobs["SICAK"].GetProperty("printerId").ValueKind);
        Assert.Equal("NoPrinter", jobs["SICAK"].GetProperty("status").GetString());
        var barRow = (await Ok(await c.GetAsync("/api/v1/printing/printers"))).EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == barPrinter);
        // The bar printer now shows Failover health along with its fallback's name.
        Assert.Equal(("Failover", "Izgara Yazici"), (barRow.GetProperty("healthStatus").GetString(), barRow.GetProperty("fallbackPrinterName").GetString()));
        // A test print with fallback=true must report ok, even though the bar printer's own port
        // is closed.
        var test = await Ok(await c.PostAsync($"/api/v1/printing/printers/{barPrinter}/test?fallback=true", null));
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());

        // A held second round of the bar product goes to the bar when fired; its course 1 was
        // fired first, so there is no "course 1 not sent" warning.
        var saleId = add.GetProperty("saleId").GetGuid();
        var p = ayran.Product;
        // With hold = true the lines join the open sale without being fired: Ayran as course 2, Su
        // as course 1.
        var held = await Ok(await c.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new { tableId = table, existingSaleId = saleId, hold = true, requestId = Guid.NewGuid(), newLines = new[] { new
        {
            productId = ayran.Id, unitId = p.GetProperty("unitId").GetGuid(), taxId = Tax, productName = "Ayran", unitPrice = 50m, quantity = 1m, courseNo = 2,
        }, new
        {
            productId = su.Id, unitId = su.Product.GetProperty("unitId").GetGuid(), taxId = Tax, productName = "Su", unitPrice = 50m, quantity = 1m, courseNo = 1,
        } } }));
        Assert.True(held.GetProperty("held").GetBoolean());
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/fire", new { requestId = Guid.NewGuid(), courseNo = 1 }));
        // Firing course 2 sends only the held Ayran, so the response has one ticket, at BAR
        // through its category rule.
        var fired = await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/fire", new { requestId = Guid.NewGuid(), courseNo = 2 }));
        Assert.Equal("BAR", Assert.Single(fired.GetProperty("kitchenTickets").EnumerateArray()).GetProperty("station").GetString());
        Assert.Empty(fired.GetProperty("warnings").EnumerateArray());
    }
}
