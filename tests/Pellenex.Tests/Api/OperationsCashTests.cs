/*
 * Integration tests on one shared PellenexApp under the Bakkal trial that check, through the HTTP
 * API, a shift's cash arithmetic, the auto-close of a stale shift, stock counts, and goods-in with
 * waste. Each test logs in on its own till device id and creates its own products. The first
 * test's day totals rely on no other test in the class selling: the others open a shift, count,
 * receive and waste stock, but make no sale. The auto-close test backdates a shift directly in the
 * database with Npgsql and then runs the hosted loop once by hand.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Operations;
using Xunit;

namespace Pellenex.Tests.Api;

/// <summary>On the Bakkal trial: a shift with a sale and cash movements, a shift auto-closed, reports, a stock count.</summary>
public class OperationsCashTests(PellenexApp app) : IClassFixture<PellenexApp>
{
    /// <summary>
    /// Sends one line paid fully in cash with no change, so three at 10 sends a payment of 30.
    /// </summary>
    private static Task<HttpResponseMessage> CheckoutAsync(HttpClient c, (Guid Id, Guid UnitId) p, string name, decimal price, decimal qty) =>
        c.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new
        {
            lines = new[] { new { productId = p.Id, unitId = p.UnitId, taxId = OperationsApi.TaxId, productName = name, unitPrice = price, quantity = qty } },
            payments = new[] { new { method = "Cash", amount = price * qty, changeGiven = 0m, terminalRef = "" } },
        });

    [Fact]
    public async Task Shift_opens_sells_records_cash_movements_and_closes_with_a_summary_and_a_z_report()
    {
        await app.EnsureTrialAsync("Bakkal");
        var admin = await app.LoginAsync("till-cash-0001");
        var product = await admin.CreateProductAsync("Ekmek", 10m, 100m);
        // The 100 opening float is the first term of the expected cash checked further down.
        var session = await (await admin.PostAsJsonAsync("/api/v1/cash-sessions/open", new { terminalCode = "", openingCash = 100m, note = (string?)null })).OkJson();
        var sessionId = session.GetProperty("sessionId").GetGuid();

        await (await CheckoutAsync(admin, product, "Ekmek", 10m, 3m)).OkJson();
        await (await admin.PostAsJsonAsync("/api/v1/cash-sessions/current/movements", new { direction = "Out", category = "Expense", amount = 5m, note = "Çay" })).OkJson();
        // Expense is accepted only as an outgoing movement; the same category sent inward is a
        // 400.
        var bad = await admin.PostAsJsonAsync("/api/v1/cash-sessions/current/movements", new { direction = "In", category = "Expense", amount = 5m, note = "x" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        // Opening the drawer records no cash movement, so the list below still holds only the 5
        // expense.
        await (await admin.PostAsJsonAsync("/api/v1/cash-drawer/open", new { reason = "Manual", note = "Bozuk para" })).OkJson();
        var movements = await (await admin.GetAsync($"/api/v1/cash-sessions/{sessionId}/movements")).OkJson();
        Assert.Equal(5m, movements.EnumerateArray().Single().GetProperty("amount").GetDecimal());

        var customer = (await (await admin.PostAsJsonAsync("/api/v1/customers", new { name = "Veresiye Can", onAccountAllowed = true })).OkJson()).GetProperty("id").GetGuid();
        // One cash and one card collection of 40, each with a fresh requestId; only the cash one
        // counts toward the drawer.
        foreach (var method in new[] { "Cash", "Card" })
            await (await admin.PostAsJsonAsync($"/api/v1/customers/{customer}/payments", new { amount = 40m, requestId = Guid.NewGuid(), method })).OkJson();
        // A batch of one card with a fixed 100, which is loaded with cash when it is activated.
        var batch = await (await admin.PostAsJsonAsync("/api/v1/gift-cards/batches", new { name = "Bayram", count = 1, fixedAmount = 100m })).OkJson();
        var card = (await (await admin.GetAsync($"/api/v1/gift-cards/batches/{batch.GetProperty("batchId").GetGuid()}/cards")).OkJson()).GetProperty("cards")[0];
        await (await admin.PostAsJsonAsync("/api/v1/gift-cards/activate", new { number = card.GetProperty("number").GetString(), amount = 100m, loadMethod = "Cash", requestId = Guid.NewGuid() })).OkJson();

        var current = await (await admin.GetAsync("/api/v1/cash-sessions/current")).OkJson();
        // Expected cash is 100 opening + 30 sale - 5 expense + 40 customer cash + 100 gift card
        // cash = 265; the 40 card collection stays out.
        Assert.Equal(265m, current.GetProperty("expectedCash").GetDecimal());
        Assert.Equal(40m, current.GetProperty("customerCollectionCash").GetDecimal());
        Assert.Equal(40m, current.GetProperty("customerCollectionCard").GetDecimal());
        Assert.Equal(100m, current.GetProperty("giftCardLoadCash").GetDecimal());
        // The close-check only has to succeed here; its body is not inspected.
        await (await admin.GetAsync($"/api/v1/cash-sessions/{sessionId}/close-check")).OkJson();
        // Counting 260 against the 265 expected gives a variance of -5.
        var closed = await (await admin.PostAsJsonAsync($"/api/v1/cash-sessions/{sessionId}/close", new { closingCashCounted = 260m, note = "Akşam" })).OkJson();
        Assert.Equal(-5m, closed.GetProperty("variance").GetDecimal());
        // The session summary counts only the sale: cashAmount is the 30 from sales, without the
        // collections or the gift card load, and cashOutAmount is the 5 expense.
        var summary = await (await admin.GetAsync($"/api/v1/cash-sessions/{sessionId}/summary")).OkJson();
        Assert.Equal(1, summary.GetProperty("salesCount").GetInt32());
        Assert.Equal(30m, summary.GetProperty("cashAmount").GetDecimal());
        Assert.Equal(5m, summary.GetProperty("cashOutAmount").GetDecimal());

        // The Z report for today's Istanbul date shows the same 30 cash and one receipt, so
        // collections and gift card loads are not counted as receipts.
        var z = await (await admin.GetAsync($"/api/v1/reports/end-of-day?date={OperationsApi.Today}")).OkJson();
        Assert.Equal(30m, z.GetProperty("summary").GetProperty("cash").GetDecimal());
        Assert.Equal(1, z.GetProperty("summary").GetProperty("receiptCount").GetInt32());
        // The ESC/POS rendering at a width of 48 comes back base64 encoded and must decode to at
        // least one byte.
        var escpos = await (await admin.GetAsync($"/api/v1/reports/end-of-day/escpos?date={OperationsApi.Today}&width=48")).OkJson();
        Assert.NotEmpty(Convert.FromBase64String(escpos.GetProperty("base64").GetString()!));
        // Filtering the sales report by this session yields the 30 of revenue.
        var sales = await (await admin.GetAsync($"/api/v1/reports/sales?from={OperationsApi.Today}&to={OperationsApi.Today}&cashSessionId={sessionId}")).OkJson();
        Assert.Equal(30m, sales.GetProperty("totalRevenue").GetDecimal());
        // Only the status of the CSV export is checked, not its content.
        var csv = await admin.GetAsync($"/api/v1/reports/sales/csv?from={OperationsApi.Today}&to={OperationsApi.Today}");
        Assert.Equal(HttpStatusCode.OK, csv.StatusCode);
        // The admin reads who opened the drawer in the exceptions report.
        var exceptions = await (await admin.GetAsync($"/api/v1/reports/exceptions?from={OperationsApi.Today}&to={OperationsApi.Today}")).OkJson();
        // Exactly one drawer open is expected that day, the one above, attributed to the admin's
        // display name.
        Assert.Equal("Yönetici", exceptions.GetProperty("drawerOpens").EnumerateArray().Single().GetProperty("userName").GetString());
    }

    [Fact]
    public async Task Shift_left_open_from_before_the_business_day_start_is_closed_by_the_auto_close_loop()
    {
        await app.EnsureTrialAsync("Bakkal");
        var admin = await app.LoginAsync("till-auto-0001");
        // Turns on auto-close with a 04:00 business day start; the setting stays on the shared app
        // after this test.
        await (await admin.PutAsJsonAsync("/api/v1/settings/reporting", new { businessDayStart = "04:00", autoCloseShifts = true })).OkJson();
        var session = await (await admin.PostAsJsonAsync("/api/v1/cash-sessions/open", new { terminalCode = "", openingCash = 100m, note = (string?)null })).OkJson();
        var sessionId = session.GetProperty("sessionId").GetGuid();
        await using (var conn = new NpgsqlConnection(app.ConnectionString))
        {
            await conn.OpenAsync();
            // Moving opened_at_utc back two days puts the shift before the current business day's
            // start, which makes it stale for the loop.
            var backdate = new NpgsqlCommand("UPDATE cash_sessions SET opened_at_utc = opened_at_utc - interval '2 days' WHERE id = @id", conn);
            backdate.Parameters.AddWithValue("id", sessionId);
            await backdate.ExecuteNonQueryAsync();
        }

        // The loop is registered wrapped in MigrationGatedHostedService; unwrapping Inner and
        // calling RunOnceAsync runs one pass now instead of waiting for its schedule. Single fails
        // unless exactly one such service is registered.
        var loop = app.Services.GetServices<IHostedService>().OfType<MigrationGatedHostedService>().Select(h => h.Inner).OfType<AutoCloseShiftService>().Single();
        await loop.RunOnceAsync(CancellationToken.None);
        var summary = await (await admin.GetAsync($"/api/v1/cash-sessions/{sessionId}/summary")).OkJson();
        Assert.True(summary.GetProperty("autoClosed").GetBoolean());
        Assert.NotNull(summary.GetProperty("closedAtUtc").GetString());
        // With no sale or movement, the expected cash is just the 100 opening float.
        Assert.Equal(100m, summary.GetProperty("expectedCash").GetDecimal());
    }

    [Fact]
    public async Task Stock_count_adjusts_stock_to_the_counted_quantity()
    {
        await app.EnsureTrialAsync("Bakkal");
        var admin = await app.LoginAsync("till-stock-0001");
        // Stock starts at 10, so a count of 7 is a shortfall of 3.
        var product = await admin.CreateProductAsync("Süt", 20m, 10m);
        var count = await (await admin.PostAsJsonAsync("/api/v1/stock-counts", new { name = "Ay sonu", note = (string?)null })).OkJson();
        var id = count.GetProperty("id").GetGuid();
        await (await admin.PutAsJsonAsync($"/api/v1/stock-counts/{id}/items", new { productId = product.Id, countedQty = 7m })).OkJson();
        var detail = await (await admin.GetAsync($"/api/v1/stock-counts/{id}")).OkJson();
        var item = detail.GetProperty("items").EnumerateArray().Single();
        Assert.Equal(10m, item.GetProperty("expectedQty").GetDecimal());
        var done = await (await admin.PostAsJsonAsync($"/api/v1/stock-counts/{id}/complete", new { })).OkJson();
        Assert.Equal(1, done.GetProperty("adjustedCount").GetInt32());
        // Math.Abs accepts the shortfall of 3 whichever sign totalNegative uses.
        Assert.Equal(3m, Math.Abs(done.GetProperty("totalNegative").GetDecimal()));

        var again = await (await admin.PostAsJsonAsync("/api/v1/stock-counts", new { name = "Kontrol", note = (string?)null })).OkJson();
        var againId = again.GetProperty("id").GetGuid();
        await (await admin.PutAsJsonAsync($"/api/v1/stock-counts/{againId}/items", new { productId = product.Id, countedQty = 7m })).OkJson();
        var check = await (await admin.GetAsync($"/api/v1/stock-counts/{againId}")).OkJson();
        // The second count now expects 7, which shows the first count set the stock to the counted
        // quantity.
        Assert.Equal(7m, check.GetProperty("items")[0].GetProperty("expectedQty").GetDecimal());
        // The check count is cancelled, not completed.
        await (await admin.PostAsJsonAsync($"/api/v1/stock-counts/{againId}/cancel", new { })).OkJson();
    }

    [Fact]
    public async Task goods_in_at_the_till_and_plain_waste_move_stock_and_read_in_the_reports()
    {
        await app.EnsureTrialAsync("Bakkal");
        var admin = await app.LoginAsync("till-stock-0002");
        var product = await admin.CreateProductAsync("Ayran", 15m, 5m);
        // A purchase price of 8 is the unit cost the waste entry later reports.
        await (await admin.PatchAsJsonAsync($"/api/v1/catalog/products/{product.Id}/inline", new { purchasePrice = 8m })).OkJson();
        // A cashier allowed to enter stock, with its own PIN, so goods-in is done by a non-admin
        // user at a till.
        var clerk = (await (await admin.PostAsJsonAsync("/api/v1/users/management", new { fullName = "Depo Görevlisi", username = "depo59", role = "Cashier", pin = "7391", canEnterStock = true })).OkJson()).GetProperty("id").GetGuid();
        // Login uses the explicit user id and PIN, because without a user id LoginAsync picks the
        // first user with the Admin role.
        var till = await app.LoginAsync("till-stock-0003", pin: "7391", userId: clerk);
        Assert.True((await (await till.GetAsync("/api/v1/stock-entries/access")).OkJson()).GetProperty("allowed").GetBoolean());
        // 12 received on top of the starting 5.
        await (await till.PostAsJsonAsync("/api/v1/stock-entries", new { requestId = Guid.NewGuid(), productId = product.Id, quantity = 12m, note = "Sabah teslimatı" })).OkJson();
        var waste = await (await admin.PostAsJsonAsync("/api/v1/stock/waste", new { requestId = Guid.NewGuid(), productId = product.Id, quantity = 2m, reasonCode = "Expired" })).OkJson();
        // Wasting 2 at a unit cost of 8 gives a total cost of 16.
        Assert.Equal((8m, 16m), (waste.GetProperty("unitCost").GetDecimal(), waste.GetProperty("totalCost").GetDecimal()));
        // 5 + 12 - 2 leaves 15 in stock.
        Assert.Equal(15m, (await (await admin.GetAsync($"/api/v1/catalog/products/{product.Id}/detail")).OkJson()).GetProperty("stock").GetDecimal());

        var day = OperationsApi.Today;
        var moves = (await (await admin.GetAsync($"/api/v1/reports/stock-movements?from={day}&to={day}&productId={product.Id}")).OkJson()).GetProperty("movements");
        // Report quantities are signed, with goods-in at +12 and waste at -2, and each type
        // appears exactly once for this product on the day.
        Assert.Equal(12m, moves.EnumerateArray().Single(m => m.GetProperty("type").GetString() == "Purchase").GetProperty("quantity").GetDecimal());
        Assert.Equal(-2m, moves.EnumerateArray().Single(m => m.GetProperty("type").GetString() == "Waste").GetProperty("quantity").GetDecimal());
        // The waste list takes the time zone as a parameter; filtering by product picks this
        // test's entry.
        var listed = (await (await admin.GetAsync($"/api/v1/stock/waste?from={day}&to={day}&tz=Europe/Istanbul")).OkJson()).EnumerateArray().Single(w => w.GetProperty("productId").GetGuid() == product.Id);
        Assert.Equal(16m, listed.GetProperty("totalCost").GetDecimal());
    }
}
