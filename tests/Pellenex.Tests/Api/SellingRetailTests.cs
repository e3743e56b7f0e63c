/*
 * Drives one retail sale end to end under the Bakkal trial. A till login opens a shift, a product
 * is found by barcode and sold with a split payment, and the sale is printed, given its documents,
 * found in history and partly refunded. Shift cash, refundable quantity and stock are checked
 * after the refund to show its effects. OpenTillAsync and Line are public statics that the table
 * tests import, so both classes share the same till setup and line shape.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static Pellenex.Tests.Api.CatalogTests;

namespace Pellenex.Tests.Api;

/// <summary>Under the real Bakkal trial: scan, check out, receipt, history, refund.</summary>
public class SellingRetailTests(PellenexApp app) : IClassFixture<PellenexApp>
{
    /// <summary>PIN login from a till device (so the token carries a terminal), then opens a shift.</summary>
    public static async Task<HttpClient> OpenTillAsync(PellenexApp app)
    {
        // The users list is read before any token is set on this client.
        var client = app.CreateClient();
        var users = await client.GetFromJsonAsync<JsonElement>("/api/v1/auth/users");
        // Single throws unless exactly one user has the Admin role.
        var adminId = users.EnumerateArray().Single(u => u.GetProperty("role").GetString() == "Admin").GetProperty("id").GetGuid();
        // A random device id makes each call a distinct till, so the figures asserted later start
        // from the 100 opening cash set below.
        var login = await Ok(await client.PostAsJsonAsync($"/api/v1/auth/users/{adminId}/pin-verify",
            new { pin = PellenexApp.AdminPin, deviceId = "till-" + Guid.NewGuid().ToString("N")[..10], deviceName = "Kasa" }));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("token").GetString());
        await Ok(await client.PostAsJsonAsync("/api/v1/cash-sessions/open", new { terminalCode = "", openingCash = 100m }));
        return client;
    }

    /// <summary>
    /// Shapes a sale line from a product read by barcode; taxId comes from the Tax value imported
    /// from CatalogTests.
    /// </summary>
    public static object Line(JsonElement product, decimal qty) => new
    {
        productId = product.GetProperty("id").GetGuid(), unitId = product.GetProperty("unitId").GetGuid(), taxId = Tax,
        productName = product.GetProperty("name").GetString(), unitPrice = product.GetProperty("price").GetDecimal(), quantity = qty,
    };

    [Fact]
    public async Task scan_checkout_receipt_history_and_refund()
    {
        await BakkalTrialAsync(app);
        var c = await OpenTillAsync(app);
        await CreateProductAsync(c, "Süt", 20m, "8690000000103");
        var milk = await Ok(await c.GetAsync("/api/v1/catalog/products/by-barcode/8690000000103"));

        // Three at 20 gives 60, paid as 40 in cash plus 20 by transfer, so the sale ends Paid with
        // no change.
        var checkout = await Ok(await c.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new
        {
            lines = new[] { Line(milk, 3) },
            payments = new[] { new { method = "Cash", amount = 40m, changeGiven = 0m, terminalRef = "" }, new { method = "TransferEft", amount = 20m, changeGiven = 0m, terminalRef = "" } },
            requestId = Guid.NewGuid(),
        }));
        var saleId = checkout.GetProperty("saleId").GetGuid();
        var sale = await Ok(await c.GetAsync($"/api/v1/sales/{saleId}"));
        Assert.Equal("Paid", sale.GetProperty("status").GetString());
        Assert.Equal(60m, sale.GetProperty("grandTotal").GetDecimal());

        var receipt = await Ok(await c.GetAsync($"/api/v1/sales/{saleId}/receipt"));
        Assert.Equal("Süt", Assert.Single(receipt.GetProperty("items").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal(60m, receipt.GetProperty("grandTotal").GetDecimal());
        var escpos = await Ok(await c.GetAsync($"/api/v1/sales/{saleId}/receipt/escpos?width=32"));
        // The ESC/POS print arrives base64-encoded and is decoded as Latin-1 text so that its
        // printed strings can be searched.
        var printed = System.Text.Encoding.Latin1.GetString(Convert.FromBase64String(escpos.GetProperty("base64").GetString()!));
        Assert.Contains("Havale/EFT", printed);
        Assert.Contains(sale.GetProperty("number").GetString()!, printed);
        Assert.Contains("60,00 TL", printed);
        // A base of 50,00 at 20% matches a tax-inclusive 60: 60 / 1.2 = 50.
        Assert.Contains("%20 (Matrah 50,00)", printed);
        var docs = await Ok(await c.PostAsync($"/api/v1/sales/{saleId}/issue-documents", null));
        // Under the threshold the sale gets a plain receipt, with the fiscal receipt flag false.
        Assert.Equal(("Receipt", false), (docs.GetProperty("documentType").GetString(), docs.GetProperty("fiscalReceiptIssued").GetBoolean()));
        // Over the e-Arşiv threshold with no tax id the sale needs an e-Arşiv invoice.
        await CreateProductAsync(c, "Buzdolabı", 13_000m, "8690000000110");
        var fridge = await Ok(await c.GetAsync("/api/v1/catalog/products/by-barcode/8690000000110"));
        var big = await Ok(await c.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new
        {
            lines = new[] { Line(fridge, 1) }, requestId = Guid.NewGuid(),
            payments = new[] { new { method = "Card", amount = 13_000m, changeGiven = 0m, terminalRef = "" } },
        }));
        var bigDocs = await Ok(await c.PostAsync($"/api/v1/sales/{big.GetProperty("saleId").GetGuid()}/issue-documents", null));
        Assert.Equal(("Invoice", "EArsiv"), (bigDocs.GetProperty("documentType").GetString(), bigDocs.GetProperty("electronicDocumentKind").GetString()));

        // A two-hour window around now makes sure the history query covers the sale just made.
        var from = DateTime.UtcNow.AddHours(-1).ToString("O");
        var to = DateTime.UtcNow.AddHours(1).ToString("O");
        var history = await Ok(await c.GetAsync($"/api/v1/sales/history?fromUtc={from}&toUtc={to}"));
        Assert.Contains(saleId.ToString(), history.ToString());

        var number = sale.GetProperty("number").GetString();
        var refundable = await Ok(await c.GetAsync($"/api/v1/sales/by-number/{number}/refundable"));
        var item = Assert.Single(refundable.GetProperty("items").EnumerateArray());
        var refund = await Ok(await c.PostAsJsonAsync($"/api/v1/sales/{saleId}/refunds", new
        {
            lines = new[] { new { originalSaleItemId = item.GetProperty("saleItemId").GetGuid(), quantity = 1m } },
            reason = "Bozuk", refundMethod = "Cash",
        }));
        Assert.NotEqual(Guid.Empty, refund.GetProperty("refundId").GetGuid());
        // Expected cash is 100 opening + 40 taken in cash − 20 refunded in cash for one unit =
        // 120; the EFT part never reaches the drawer.
        Assert.Equal(120m, (await Ok(await c.GetAsync("/api/v1/cash-sessions/current"))).GetProperty("expectedCash").GetDecimal());
        var after = await Ok(await c.GetAsync($"/api/v1/sales/by-number/{number}/refundable"));
        // One of the three units was refunded, so 2 remain refundable.
        Assert.Equal(2m, after.GetProperty("items")[0].GetProperty("remainingQuantity").GetDecimal());
        // The three sold leave stock and the refunded one comes back, so stock ends two below
        // where it started.
        Assert.Equal(48m, (await Ok(await c.GetAsync("/api/v1/catalog/products/by-barcode/8690000000103"))).GetProperty("stockQuantity").GetDecimal());
    }

    [Fact]
    public async Task Bakkal_trial_does_not_open_the_restaurant_or_table_routes()
    {
        // Only an admin login is used here; the check is that both restaurant routes return 403
        // under this trial even for an admin.
        await BakkalTrialAsync(app);
        var c = await app.LoginAdminAsync();
        var add = await c.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new { tableId = Guid.NewGuid(), newLines = Array.Empty<object>() });
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, add.StatusCode);
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await c.GetAsync("/api/v1/tables/management")).StatusCode);
    }
}
