/*
 * Covers the restaurant side of selling: tables and their layout, foreign cash, discounts with
 * manager approval, kitchen tickets, visits and waiters, service charge and cover, moving, merging
 * and splitting bills, take-away orders, shared drafts, back-dated sales and gift cards. Each test
 * opens its own till through OpenTillAsync, so shift figures start from 100 opening cash. Settings
 * live on the shared fixture. For that reason, the tests that change cover, service charge, the
 * cashier discount limit, the business-day start or kitchen-off set them back before they end. The
 * plain totals in the other tests assume those are off.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static Pellenex.Tests.Api.CatalogTests;
using static Pellenex.Tests.Api.SellingRetailTests;

namespace Pellenex.Tests.Api;

/// <summary>Tables and their bills (and gift cards spent at the till and a table). Table management (mod:Sales), visits (Tables), bill groups
/// (Payment) and orders (Pos) are granted by no trial, so the class runs with <see cref="LicensedApp"/>.</summary>
public class SellingTableTests(LicensedApp app) : IClassFixture<LicensedApp>
{
    /// <summary>
    /// Creates a table with the given code and returns its id; the name is built as "Masa " plus
    /// the code, which the layout test checks.
    /// </summary>
    private static async Task<Guid> TableAsync(HttpClient c, string code) =>
        (await Ok(await c.PostAsJsonAsync("/api/v1/tables/management", new { code, name = "Masa " + code, section = "Salon", capacity = 4 })))
        .GetProperty("id").GetGuid();

    private static async Task<JsonElement> ProductAsync(HttpClient c, string name, decimal price)
    {
        // NextInt64 excludes its upper bound, so the suffix always has ten digits and the barcode
        // thirteen characters; the random suffix gives each call a fresh barcode.
        var barcode = "869" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        await CreateProductAsync(c, name, price, barcode);
        return await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/{barcode}"));
    }

    /// <summary>
    /// Every call here passes a table and no existing sale, which opens a new bill; a new requestId
    /// goes with each call.
    /// </summary>
    private static async Task<JsonElement> AddAsync(HttpClient c, Guid? tableId, Guid? saleId, params object[] lines) =>
        await Ok(await c.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new { tableId, existingSaleId = saleId, newLines = lines, requestId = Guid.NewGuid() }));

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status, so a caller either gets the bill or the
    /// test fails.
    /// </summary>
    private static Task<JsonElement> SnapshotAsync(HttpClient c, Guid saleId) => c.GetFromJsonAsync<JsonElement>($"/api/v1/sales/restoran/{saleId}/snapshot");

    /// <summary>
    /// Pays the given amount by card in a single payment; a partial amount leaves the rest in the
    /// response's remaining field.
    /// </summary>
    private static async Task<JsonElement> PayAsync(HttpClient c, Guid saleId, decimal amount) =>
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/close-payment",
            new { payments = new[] { new { method = "Card", amount, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid() }));

    [Fact]
    public async Task tables_are_created_and_laid_out()
    {
        var c = await OpenTillAsync(app);
        var id = await TableAsync(c, "B1");
        // Layout updates answer 204 with no body, so the new position is checked by reading the
        // table list back.
        var r = await c.PutAsJsonAsync("/api/v1/tables/management/layout", new { items = new[] { new { id, posX = 120, posY = 40, width = 80, height = 60 } } });
        Assert.Equal(HttpStatusCode.NoContent, r.StatusCode);
        var t = (await c.GetFromJsonAsync<JsonElement>("/api/v1/tables/management")).EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == id);
        Assert.Equal(120, t.GetProperty("posX").GetInt32());
        Assert.Equal("Masa B1", t.GetProperty("name").GetString());
    }

    [Fact]
    public async Task foreign_cash_pays_a_table_bill_and_the_change_leaves_the_drawer()
    {
        var c = await OpenTillAsync(app);
        // Stores a USD rate of 32.5, so payments that quote another rate can be told apart.
        await Ok(await c.PutAsJsonAsync("/api/v1/currency-rates", new { rates = new[] { new { code = "USD", rateToTry = 32.5m, isActive = true } } }));
        var table = await TableAsync(c, "FX1");
        var saleId = (await AddAsync(c, table, null, Line(await ProductAsync(c, "Mantı", 300m), 1))).GetProperty("saleId").GetGuid();
        // The same payment quoting a rate of 31 instead of the stored 32.5 is refused with 409,
        // and the bill stays open for the retry below.
        var stale = await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/close-payment", new { payments = new[] { new { method = "Cash", amount = 300m, changeGiven = 25m, terminalRef = "", foreignCurrency = "USD", foreignAmount = 10m, exchangeRate = 31m } }, requestId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        // 10 USD at 32.5 is 325 TL tendered against a 300 bill, so 25 TL is given as change.
        var paid = await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/close-payment",
            new { payments = new[] { new { method = "Cash", amount = 300m, changeGiven = 25m, terminalRef = "", foreignCurrency = "USD", foreignAmount = 10m, exchangeRate = 32.5m } }, requestId = Guid.NewGuid() }));
        Assert.Equal("Paid", paid.GetProperty("status").GetString());
        var shift = await Ok(await c.GetAsync("/api/v1/cash-sessions/current"));
        Assert.Equal(75m, shift.GetProperty("expectedCash").GetDecimal()); // 100 opening, 25 TL change paid out for USD 10 = 325 TL
        var usd = shift.GetProperty("foreignCash").EnumerateArray().Single();
        // The foreign notes are tracked on their own: 10 USD in the drawer, recorded as 325 TL
        // tendered.
        Assert.Equal(("USD", 10m, 325m), (usd.GetProperty("currency").GetString(), usd.GetProperty("amount").GetDecimal(), usd.GetProperty("tenderedTry").GetDecimal()));
    }

    [Fact]
    public async Task cashier_discount_over_the_limit_passes_with_a_manager_approval()
    {
        var c = await OpenTillAsync(app);
        // A 10% cashier limit means the 20% discount below exceeds it.
        await Ok(await c.PutAsJsonAsync("/api/v1/settings/reporting", new { businessDayStart = "00:00", maxCashierDiscountPercent = 10m }));
        var cashierId = (await Ok(await c.PostAsJsonAsync("/api/v1/users/management", new { fullName = "Kasiyer Uc", username = "kasiyer3", role = "Cashier", pin = "1357", canEnterStock = false }))).GetProperty("id").GetGuid();
        var cashier = await app.LoginAsync("till-discount-cashier", pin: "1357", userId: cashierId);
        var saleId = (await AddAsync(c, await TableAsync(c, "K3"), null, Line(await ProductAsync(c, "Köfte", 200m), 1))).GetProperty("saleId").GetGuid();
        object Discount(string? approvalToken) => new { mode = "Percent", value = 20m, reason = "Müdavim", approvalToken, requestId = Guid.NewGuid() };
        // Without an approval token, the cashier's 20% discount is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await cashier.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/discount", Discount(null))).StatusCode);
        var adminId = (await c.GetFromJsonAsync<JsonElement>("/api/v1/auth/users")).EnumerateArray().First(u => u.GetProperty("role").GetString() == "Admin").GetProperty("id").GetGuid();
        // The approval is granted with the admin's PIN for the discount.unlimited capability and
        // is tied to this sale; its token is then passed with the discount.
        var approval = await Ok(await cashier.PostAsJsonAsync("/api/v1/approvals", new { approverUserId = adminId, pin = PellenexApp.AdminPin, capability = "discount.unlimited", saleId }));
        var done = await Ok(await cashier.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/discount", Discount(approval.GetProperty("approvalToken").GetString())));
        // 200 less 20% is 160.
        Assert.Equal(160m, done.GetProperty("grandTotal").GetDecimal());
        // Restores a 100% limit so that later cashier discounts in this fixture are not blocked.
        await Ok(await c.PutAsJsonAsync("/api/v1/settings/reporting", new { businessDayStart = "00:00", maxCashierDiscountPercent = 100m }));
    }

    [Fact]
    public async Task kitchen_off_queues_no_kitchen_print_job()
    {
        var c = await OpenTillAsync(app);
        var soup = await ProductAsync(c, "Ezogelin", 60m);
        // First throws if there is no ticket, so a ticket is still produced when the kitchen is
        // off; only its print status differs.
        string? Printed(JsonElement add) => add.GetProperty("kitchenTickets").EnumerateArray().First().GetProperty("printStatus").GetString();
        // With the kitchen on, the ticket's status in this fixture is NoPrinter.
        Assert.Equal("NoPrinter", Printed(await AddAsync(c, await TableAsync(c, "K1"), null, Line(soup, 1))));
        await Ok(await c.PutAsJsonAsync("/api/v1/settings/reporting", new { businessDayStart = "00:00", kitchenDisabled = true }));
        // The flag is read back through the cash-session close settings, so it reaches that
        // endpoint too.
        Assert.True((await Ok(await c.GetAsync("/api/v1/cash-sessions/close-settings"))).GetProperty("kitchenDisabled").GetBoolean());
        // With the kitchen off, printStatus is JSON null, which GetString returns as null.
        Assert.Null(Printed(await AddAsync(c, await TableAsync(c, "K2"), null, Line(soup, 1))));
        await Ok(await c.PutAsJsonAsync("/api/v1/settings/reporting", new { businessDayStart = "00:00", kitchenDisabled = false }));
    }

    [Fact]
    public async Task guests_change_the_cover_waiter_handover_reads_in_history_and_a_joined_table_leaves()
    {
        var c = await OpenTillAsync(app);
        await Ok(await c.PutAsJsonAsync("/api/v1/settings/reporting", new { businessDayStart = "00:00", coverEnabled = true, coverAmountPerGuest = 15m }));
        // Both waiters are created with the same PIN so that each of them can log in later.
        async Task<Guid> WaiterAsync(string name, string user) => (await Ok(await c.PostAsJsonAsync("/api/v1/users/management", new { fullName = name, username = user, role = "Waiter", pin = "4321", canEnterStock = false }))).GetProperty("id").GetGuid();
        var (w1, w2) = (await WaiterAsync("Garson Bir", "garson31a"), await WaiterAsync("Garson İki", "garson31b"));
        var candidates = (await Ok(await c.GetAsync("/api/v1/visits/waiter-candidates"))).EnumerateArray().Select(u => u.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(w1, candidates);
        var (table, other) = (await TableAsync(c, "W1"), await TableAsync(c, "W2"));
        var visitId = (await Ok(await c.PostAsJsonAsync($"/api/v1/tables/{table}/visit", new { guestCount = 2, waiterUserId = w1 }))).GetProperty("id").GetGuid();
        var saleId = (await AddAsync(c, table, null, Line(await ProductAsync(c, "Pide", 100m), 1))).GetProperty("saleId").GetGuid();
        // Cover is charged per guest: 100 for the dish plus 2 × 15 = 130.
        Assert.Equal(130m, (await SnapshotAsync(c, saleId)).GetProperty("grandTotal").GetDecimal());
        await Ok(await c.PatchAsJsonAsync($"/api/v1/visits/{visitId}", new { guestCount = 3 }));
        // Changing the visit to 3 guests reprices the open bill: 100 + 3 × 15 = 145.
        Assert.Equal(145m, (await SnapshotAsync(c, saleId)).GetProperty("grandTotal").GetDecimal());
        await Ok(await c.PutAsJsonAsync("/api/v1/settings/reporting", new { businessDayStart = "00:00", coverEnabled = false }));

        await Ok(await c.PostAsJsonAsync($"/api/v1/visits/{visitId}/waiter", new { waiterUserId = w2 }));
        // Last is taken as the handover just made.
        var handover = (await Ok(await c.GetAsync($"/api/v1/visits/{visitId}/waiter-history"))).EnumerateArray().Last();
        Assert.Equal(("Garson Bir", "Garson İki"), (handover.GetProperty("previousWaiterName").GetString(), handover.GetProperty("newWaiterName").GetString()));
        // After the handover, the previous waiter gets 403 on the table's waiter history and the
        // new waiter gets 200.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await app.LoginAsync("tab-waiter-a", pin: "4321", userId: w1)).GetAsync($"/api/v1/tables/{table}/visit/waiter-history")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await (await app.LoginAsync("tab-waiter-b", pin: "4321", userId: w2)).GetAsync($"/api/v1/tables/{table}/visit/waiter-history")).StatusCode);

        // Joining a second table to the visit makes the open-visits list show one row per table
        // for the same visit.
        await Ok(await c.PostAsJsonAsync($"/api/v1/visits/{visitId}/tables", new { tableId = other }));
        List<JsonElement> Rows(JsonElement open) => open.EnumerateArray().Where(v => v.GetProperty("id").GetGuid() == visitId).ToList();
        var rows = Rows(await Ok(await c.GetAsync("/api/v1/visits/open")));
        Assert.Equal(2, rows.Count);
        // Both rows carry the joint label, the current waiter and the guest count of 3 set
        // earlier.
        Assert.All(rows, r => Assert.Equal(("W1+W2", "Garson İki", 3), (r.GetProperty("groupLabel").GetString(), r.GetProperty("waiterName").GetString(), r.GetProperty("guestCount").GetInt32())));
        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/api/v1/visits/{visitId}/tables/{other}")).StatusCode);
        // Removing the joined table leaves a single row, on the visit's first table.
        Assert.Equal(table, Assert.Single(Rows(await Ok(await c.GetAsync("/api/v1/visits/open")))).GetProperty("tableId").GetGuid());
    }

    [Fact]
    public async Task seat_order_discount_pay_close_and_receipt()
    {
        var c = await OpenTillAsync(app);
        // Service 10% and cover 15 per guest; turned off again once the bill is paid, for the other tests.
        await Ok(await c.PutAsJsonAsync("/api/v1/settings/reporting", new { businessDayStart = "00:00", serviceChargeEnabled = true, serviceChargePercent = 10m, coverEnabled = true, coverAmountPerGuest = 15m }));
        var table = await TableAsync(c, "A1");
        var kebab = await ProductAsync(c, "Adana", 200m);
        var tea = await ProductAsync(c, "Çay", 10m);
        var visit = await Ok(await c.PostAsJsonAsync($"/api/v1/tables/{table}/visit", new { guestCount = 2 }));

        // Lines come to 2 × 200 + 2 × 10 = 420; service at 10% adds 42 and cover at 2 × 15 adds
        // 30, giving 492.
        var add = await AddAsync(c, table, null, Line(kebab, 2), Line(tea, 2));
        var saleId = add.GetProperty("saleId").GetGuid();
        Assert.NotEmpty(add.GetProperty("kitchenTickets").EnumerateArray());
        var snap = await SnapshotAsync(c, saleId);
        Assert.Equal(492m, snap.GetProperty("grandTotal").GetDecimal());

        // Service is taken on the lines after the discount, so the 10 off also lowers the service
        // charge by 1.
        var discounted = await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/discount", new { mode = "Amount", value = 10m, reason = "Müdavim", requestId = Guid.NewGuid() }));
        var total = discounted.GetProperty("grandTotal").GetDecimal();
        Assert.Equal(481m, total); // lines 410, service 41, cover 30
        Assert.Equal(total, (await SnapshotAsync(c, saleId)).GetProperty("grandTotal").GetDecimal());
        // Waiving the cover drops its 30 from the bill; restoring the waiver puts it back.
        var waived = await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/service-charge-waiver", new { waiveServiceCharge = false, waiveCover = true, reason = "Şikayet" }));
        // 481 − 30 of cover = 451.
        Assert.Equal((true, 451m), (waived.GetProperty("coverWaived").GetBoolean(), (await SnapshotAsync(c, saleId)).GetProperty("grandTotal").GetDecimal()));
        Assert.Equal(total, (await Ok(await c.SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"/api/v1/sales/restoran/{saleId}/service-charge-waiver")))).GetProperty("grandTotal").GetDecimal());

        // Requesting the bill answers 204 and leaves the sale open for payment.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PostAsync($"/api/v1/sales/restoran/{saleId}/request-bill", null)).StatusCode);
        // A part payment of 150 leaves 331 of 481.
        var part = await PayAsync(c, saleId, 150m);
        Assert.Equal(total - 150m, part.GetProperty("remaining").GetDecimal());
        var paid = await PayAsync(c, saleId, total - 150m);
        Assert.Equal("Paid", paid.GetProperty("status").GetString());
        Assert.Equal(0m, paid.GetProperty("remaining").GetDecimal());
        await Ok(await c.PostAsJsonAsync($"/api/v1/visits/{visit.GetProperty("id").GetGuid()}/close", new { }));
        await Ok(await c.PutAsJsonAsync("/api/v1/settings/reporting", new { businessDayStart = "00:00", serviceChargeEnabled = false, coverEnabled = false }));

        // The settings were switched off before this read, yet the receipt still shows both
        // charges, so the paid sale keeps them rather than recomputing them from settings.
        var receipt = await Ok(await c.GetAsync($"/api/v1/sales/{saleId}/receipt"));
        Assert.Equal(total, receipt.GetProperty("grandTotal").GetDecimal());
        Assert.Equal(2, receipt.GetProperty("payments").GetArrayLength());
        // The 10 amount discount appears as line discounts on the receipt items, which sum to 10.
        Assert.Equal(10m, receipt.GetProperty("items").EnumerateArray().Sum(i => i.GetProperty("lineDiscount").GetDecimal()));
        Assert.Equal(2, receipt.GetProperty("items").EnumerateArray().Count(i => i.GetProperty("isSystemCharge").GetBoolean())); // service, cover
    }

    [Fact]
    public async Task bill_moves_to_another_table_and_two_bills_merge()
    {
        var c = await OpenTillAsync(app);
        var (t1, t2, t3) = (await TableAsync(c, "M1"), await TableAsync(c, "M2"), await TableAsync(c, "M3"));
        var soup = await ProductAsync(c, "Çorba", 50m);
        // 1 × 50 on M1 and 2 × 50 on M3 give bills of 50 and 100.
        var a = (await AddAsync(c, t1, null, Line(soup, 1))).GetProperty("saleId").GetGuid();
        var b = (await AddAsync(c, t3, null, Line(soup, 2))).GetProperty("saleId").GetGuid();

        // Moving the bill to M2 answers 204, and the open sale on M2 is then the same sale id.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PostAsJsonAsync($"/api/v1/sales/restoran/{a}/move", new { targetTableId = t2 })).StatusCode);
        var onT2 = await Ok(await c.GetAsync($"/api/v1/sales/table/{t2}/open"));
        Assert.Equal(a, onT2.GetProperty("id").GetGuid());

        Assert.Equal(HttpStatusCode.NoContent, (await c.PostAsJsonAsync($"/api/v1/sales/restoran/{a}/merge", new { sourceSaleId = b })).StatusCode);
        // Merging folds the second bill into the first: 50 + 100 = 150, with service charge and
        // cover off.
        Assert.Equal(150m, (await SnapshotAsync(c, a)).GetProperty("grandTotal").GetDecimal());
        // Once its bill has been merged away, M3 has no open sale, and the endpoint returns the
        // JSON literal null.
        Assert.Equal("null", await c.GetStringAsync($"/api/v1/sales/table/{t3}/open"));
    }

    [Fact]
    public async Task bill_is_split_equally_and_each_group_pays()
    {
        var c = await OpenTillAsync(app);
        var table = await TableAsync(c, "S1");
        var pizza = await ProductAsync(c, "Pizza", 300m);
        var saleId = (await AddAsync(c, table, null, Line(pizza, 1))).GetProperty("saleId").GetGuid();

        // An equal split into two groups gives 300 / 2 = 150 each.
        var view = await Ok(await c.PostAsJsonAsync($"/api/v1/sales/{saleId}/bill-groups", new { mode = "equal", count = 2 }));
        var groups = view.GetProperty("groups").EnumerateArray().ToList();
        Assert.All(groups, g => Assert.Equal(150m, g.GetProperty("total").GetDecimal()));
        Task<HttpResponseMessage> PayGroup(JsonElement g) => c.PostAsJsonAsync($"/api/v1/sales/{saleId}/bill-groups/{g.GetProperty("id").GetGuid()}/pay",
            new { payments = new[] { new { method = "Cash", amount = 150m, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid() });
        await Ok(await PayGroup(groups[0]));
        Assert.Equal(HttpStatusCode.Conflict, (await c.DeleteAsync($"/api/v1/sales/{saleId}/bill-groups")).StatusCode); // a paid group stays
        Assert.Equal("Paid", (await c.GetFromJsonAsync<JsonElement>($"/api/v1/sales/{saleId}/bill-groups")).GetProperty("groups")[0].GetProperty("status").GetString());
        // Paying the second group settles the whole sale, so its payment view reads Paid with
        // nothing remaining.
        var last = await Ok(await PayGroup(groups[1]));
        Assert.Equal("Paid", last.GetProperty("payment").GetProperty("status").GetString());
        Assert.Equal(0m, last.GetProperty("payment").GetProperty("remaining").GetDecimal());
    }

    [Fact]
    public async Task takeaway_order_is_made_ready_paid_and_completed()
    {
        var c = await OpenTillAsync(app);
        var burger = await ProductAsync(c, "Burger", 120m);
        // A take-away order paid on handover opens a sale that appears in the open-orders list.
        var order = await Ok(await c.PostAsJsonAsync("/api/v1/sales/orders", new
        {
            requestId = Guid.NewGuid(), serviceType = "TakeAway", paymentTiming = "OnHandover", lines = new[] { Line(burger, 1) }, customerName = "Ayşe",
        }));
        var saleId = order.GetProperty("saleId").GetGuid();
        Assert.Contains((await c.GetFromJsonAsync<JsonElement>("/api/v1/sales/orders/open")).EnumerateArray(), o => o.GetProperty("saleId").GetGuid() == saleId);
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/orders/{saleId}/status", new { requestId = Guid.NewGuid(), status = "Ready" }));
        // The order's sale is paid through the same close-payment route that a table bill uses.
        Assert.Equal("Paid", (await PayAsync(c, saleId, 120m)).GetProperty("status").GetString());
        var done = await Ok(await c.PostAsJsonAsync($"/api/v1/sales/orders/{saleId}/status", new { requestId = Guid.NewGuid(), status = "Completed" }));
        Assert.Equal("Completed", done.GetProperty("fulfillmentStatus").GetString());

        var other = (await Ok(await c.PostAsJsonAsync("/api/v1/sales/orders", new { requestId = Guid.NewGuid(), serviceType = "TakeAway", paymentTiming = "OnHandover", lines = new[] { Line(burger, 1) } })))
            .GetProperty("saleId").GetGuid();
        // The cancellation is sent with a reason and a Restock disposition for the unsold item.
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/orders/{other}/status", new { requestId = Guid.NewGuid(), status = "Cancelled", reason = "Vazgeçti", stockDisposition = "Restock" }));
        Assert.Equal("Cancelled", (await c.GetFromJsonAsync<JsonElement>($"/api/v1/sales/orders/{other}")).GetProperty("fulfillmentStatus").GetString());
    }

    [Fact]
    public async Task shared_table_draft_and_back_dated_manual_sale()
    {
        var c = await OpenTillAsync(app);
        var table = await TableAsync(c, "D1");
        var water = await ProductAsync(c, "Su", 5m);
        var line = new
        {
            productId = water.GetProperty("id").GetGuid(), productName = "Su", unitPrice = 5m, quantity = 3m, taxId = Tax, taxRate = 0.20m,
            taxInclusive = true, unitId = water.GetProperty("unitId").GetGuid(), modifiers = Array.Empty<object>(),
        };
        // A null expected version creates the draft; its returned version is then used for the
        // stale check.
        var draft = await Ok(await c.PutAsJsonAsync($"/api/v1/table-drafts/{table}", new { lines = new[] { line }, expectedVersion = (int?)null }));
        // A version five ahead of the stored one does not match, so the write is refused with 409
        // and the draft keeps quantity 3.
        var stale = await c.PutAsJsonAsync($"/api/v1/table-drafts/{table}", new { lines = new[] { line }, expectedVersion = draft.GetProperty("version").GetInt32() + 5 });
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Equal(3m, (await c.GetFromJsonAsync<JsonElement>($"/api/v1/table-drafts/{table}")).GetProperty("lines")[0].GetProperty("quantity").GetDecimal());

        // The sale is back-dated one day with a fiscal receipt number: 2 × 5 = 10 paid in cash,
        // and the number is stored on the sale.
        var manual = await Ok(await c.PostAsJsonAsync("/api/v1/sales/restoran/manual-entry", new
        {
            occurredAtUtc = DateTime.UtcNow.AddDays(-1), lines = new[] { Line(water, 2) },
            payments = new[] { new { method = "Cash", amount = 10m, changeGiven = 0m, terminalRef = "" } }, fiscalReceiptNo = "F-0042", requestId = Guid.NewGuid(),
        }));
        var sale = await c.GetFromJsonAsync<JsonElement>($"/api/v1/sales/{manual.GetProperty("saleId").GetGuid()}");
        Assert.Equal(10m, sale.GetProperty("grandTotal").GetDecimal());
        Assert.Equal("F-0042", sale.GetProperty("fiscalReceiptNo").GetString());

        // Business day from 04:00 (Istanbul, UTC+3): a sale back-dated to 02:00 local on day+1 belongs to that day.
        await Ok(await c.PutAsJsonAsync("/api/v1/settings/reporting", new { businessDayStart = "04:00" }));
        // day is the UTC date three days ago, the date the next sale is expected to be reported
        // under.
        var day = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-3)).ToString("yyyy-MM-dd");
        // 23:00 UTC on day is 02:00 local on the following date, which is before the 04:00 start,
        // so the sale counts in day.
        await Ok(await c.PostAsJsonAsync("/api/v1/sales/restoran/manual-entry", new
        {
            occurredAtUtc = DateTime.UtcNow.Date.AddDays(-3).AddHours(23), lines = new[] { Line(water, 2) },
            payments = new[] { new { method = "Cash", amount = 10m, changeGiven = 0m, terminalRef = "" } }, note = "Fiş kayboldu", requestId = Guid.NewGuid(),
        }));
        // Both reports must show exactly 10 for that day, which assumes no other sale falls on it.
        Assert.Equal(10m, (await Ok(await c.GetAsync($"/api/v1/reports/end-of-day?date={day}"))).GetProperty("summary").GetProperty("cash").GetDecimal());
        Assert.Equal(10m, (await Ok(await c.GetAsync($"/api/v1/reports/sales?from={day}&to={day}"))).GetProperty("totalRevenue").GetDecimal());
        // Resets the business-day start for the rest of the fixture.
        await Ok(await c.PutAsJsonAsync("/api/v1/settings/reporting", new { businessDayStart = "00:00" }));
    }

    [Fact]
    public async Task gift_cards_sold_by_cash_and_card_spent_at_till_and_table_refused_when_blocked_cancelled_expired_and_reported()
    {
        var c = await OpenTillAsync(app);
        var expires = DateTime.UtcNow.AddDays(30);
        // Creates five cards of 100 each, expiring in 30 days.
        var batchId = (await Ok(await c.PostAsJsonAsync("/api/v1/gift-cards/batches", new { name = "Yılbaşı", count = 5, fixedAmount = 100m, expiresAtUtc = expires }))).GetProperty("batchId").GetGuid();
        var n = (await Ok(await c.GetAsync($"/api/v1/gift-cards/batches/{batchId}/cards"))).GetProperty("cards").EnumerateArray().Select(x => x.GetProperty("number").GetString()!).ToArray();
        // Each line is trimmed so that a trailing carriage return does not matter; 6 lines are one
        // header plus the five cards.
        var csv = (await c.GetStringAsync($"/api/v1/gift-cards/batches/{batchId}/export.csv")).Trim().Split('\n').Select(l => l.Trim()).ToArray();
        Assert.Equal(6, csv.Length);
        // Row 3 is the third card, so the export keeps the same order as the card listing.
        Assert.Contains(n[2], csv[3]);
        Assert.Contains("100", csv[3]);
        Assert.Contains(expires.ToString("yyyy-MM-dd"), csv[3]);

        // Card 1 is loaded by card and the other four by cash.
        for (var i = 0; i < 5; i++)
            await Ok(await c.PostAsJsonAsync("/api/v1/gift-cards/activate", new { number = n[i], amount = 100m, loadMethod = i == 1 ? "Card" : "Cash", requestId = Guid.NewGuid() }));
        var shift = await Ok(await c.GetAsync("/api/v1/cash-sessions/current"));
        // Loads are 4 × 100 in cash and 1 × 100 by card; expected cash is 100 opening + 400 = 500.
        Assert.Equal((400m, 100m, 500m), (shift.GetProperty("giftCardLoadCash").GetDecimal(), shift.GetProperty("giftCardLoadCard").GetDecimal(), shift.GetProperty("expectedCash").GetDecimal()));

        var cake = await ProductAsync(c, "Pasta", 60m);
        // The first card pays all 60 at the till, which leaves 40 on it.
        await Ok(await c.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new { lines = new[] { Line(cake, 1) }, payments = new[] { new { method = "GiftCard", amount = 60m, changeGiven = 0m, terminalRef = "", giftCardNumber = n[0] } }, requestId = Guid.NewGuid() }));
        var table = await TableAsync(c, "H1");
        // Two cakes put 120 on the table bill, the amount that each refused card tries to pay.
        var sale = (await AddAsync(c, table, null, Line(cake, 2))).GetProperty("saleId").GetGuid();
        await Ok(await c.PostAsJsonAsync("/api/v1/gift-cards/block", new { number = n[2], block = true, reason = "Kayıp" }));
        await Ok(await c.PostAsJsonAsync("/api/v1/gift-cards/cancel", new { number = n[3], reason = "İade edildi" }));
        // Expiry is forced by writing directly to the gift_cards table, because the batch was
        // created with a future expiry.
        await using (var conn = new Npgsql.NpgsqlConnection(app.ConnectionString))
        {
            await conn.OpenAsync();
            await new Npgsql.NpgsqlCommand($"UPDATE gift_cards SET expires_at_utc = now() - interval '1 day' WHERE number = '{n[4]}'", conn).ExecuteNonQueryAsync();
        }
        // Each card is paired with text that its refusal message must contain, one each for
        // blocked, cancelled and expired.
        foreach (var (card, message) in new[] { (n[2], "bloklu"), (n[3], "iptal edilmiş"), (n[4], "süresi dolmuş") })
        {
            var refused = await c.PostAsJsonAsync($"/api/v1/sales/restoran/{sale}/close-payment",
                new { payments = new[] { new { method = "GiftCard", amount = 120m, changeGiven = 0m, terminalRef = "", giftCardNumber = card } }, requestId = Guid.NewGuid() });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains(message, await refused.Content.ReadAsStringAsync());
        }
        // 100 from card 1 plus 20 in cash covers the 120 bill.
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{sale}/close-payment", new
        {
            payments = new object[] { new { method = "GiftCard", amount = 100m, changeGiven = 0m, terminalRef = "", giftCardNumber = n[1] }, new { method = "Cash", amount = 20m, changeGiven = 0m, terminalRef = "" } },
            requestId = Guid.NewGuid(),
        }));

        var ledger = await Ok(await c.GetAsync($"/api/v1/gift-cards/ledger?number={n[0]}"));
        // The ledger lists the spend before the load; the balance reads 100 after the load and 40
        // after the 60 spend.
        Assert.Equal(new[] { ("Spend", -60m, 40m), ("Load", 100m, 100m) }, ledger.EnumerateArray().Select(e => (e.GetProperty("entryType").GetString(), e.GetProperty("amount").GetDecimal(), e.GetProperty("balanceAfter").GetDecimal())));
        shift = await Ok(await c.GetAsync("/api/v1/cash-sessions/current"));
        // Spent is 60 at the till plus 100 at the table; cash rises only by the 20 paid in notes:
        // 500 + 20 = 520.
        Assert.Equal((160m, 520m), (shift.GetProperty("giftCardSpent").GetDecimal(), shift.GetProperty("expectedCash").GetDecimal()));
        var from = DateTime.UtcNow.AddHours(-1).ToString("o");
        var to = DateTime.UtcNow.AddHours(1).ToString("o");
        var report = await Ok(await c.GetAsync($"/api/v1/gift-cards/report?fromUtc={Uri.EscapeDataString(from)}&toUtc={Uri.EscapeDataString(to)}"));
        // Cancelled is the 100 that was left on the cancelled card.
        Assert.Equal((400m, 100m, 160m, 100m), (report.GetProperty("loadedCash").GetDecimal(), report.GetProperty("loadedCard").GetDecimal(), report.GetProperty("spent").GetDecimal(), report.GetProperty("cancelled").GetDecimal()));
        // Liability is 240 = 40 on card 0 + 0 on card 1 + 100 on the blocked card + 100 on the
        // expired card. The expired 100 is also shown on its own, and the cancelled card counts in
        // neither figure.
        Assert.Equal((240m, 100m, 3), (report.GetProperty("outstandingLiability").GetDecimal(), report.GetProperty("expiredBalance").GetDecimal(), report.GetProperty("activeCards").GetInt32()));
        // The end-of-day summary carries the same load and spend figures as the shift.
        var z = (await Ok(await c.GetAsync($"/api/v1/reports/end-of-day?date={OperationsApi.Today}"))).GetProperty("summary");
        Assert.Equal((400m, 100m, 160m), (z.GetProperty("giftCardLoadCash").GetDecimal(), z.GetProperty("giftCardLoadCard").GetDecimal(), z.GetProperty("giftCardSpent").GetDecimal()));
        var batch = (await Ok(await c.GetAsync("/api/v1/gift-cards/batches"))).EnumerateArray().Single(b => b.GetProperty("id").GetGuid() == batchId);
        // Of the five cards, one is blocked and one is cancelled, so the expired card still counts
        // as active. The 2 spent cards are the two used to pay, and the batch balance is the same
        // 240.
        Assert.Equal((3, 1, 1, 2, 240m), (batch.GetProperty("activeCount").GetInt32(), batch.GetProperty("blockedCount").GetInt32(), batch.GetProperty("cancelledCount").GetInt32(), batch.GetProperty("spentCount").GetInt32(), batch.GetProperty("balance").GetDecimal()));
    }
}
