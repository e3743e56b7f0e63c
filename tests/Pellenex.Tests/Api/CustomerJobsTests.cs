/*
 * Drives customer-facing till flows end to end over HTTP against a shared app fixture: on-account
 * debt and its collections, replayed payment requests, loyalty points, gift cards, reservations
 * and the kitchen print queue. Each test opens a till through the shared helpers and creates its
 * own product and customer with a random barcode or phone. It then posts to the API and reads
 * state back through GET routes, so earlier steps build the balances that later asserts check. Ok,
 * from the statically imported helpers, turns each awaited response into a JsonElement. The second
 * class runs on a fixture with more modules granted, and one of its tests runs a loopback TCP
 * listener that acts as the kitchen printer.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;
using static Pellenex.Tests.Api.CatalogTests;
using static Pellenex.Tests.Api.SellingRetailTests;

namespace Pellenex.Tests.Api;

/// <summary>Under the real Bakkal trial: on-account customers, loyalty points, gift cards.</summary>
public class CustomerJobsTests(PellenexApp app) : IClassFixture<PellenexApp>
{
    /// <summary>
    /// Runs BakkalTrialAsync before opening the till, then reads the new product back by barcode so
    /// callers hold it as JSON that Line can turn into a checkout line.
    /// </summary>
    private async Task<(HttpClient Till, JsonElement Product)> TillAsync(string name, decimal price)
    {
        await BakkalTrialAsync(app);
        var c = await OpenTillAsync(app);
        // "869" plus a random ten-digit number gives a 13-character barcode that differs per call,
        // so tests sharing the app don't collide on the by-barcode lookup.
        var barcode = "869" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        await CreateProductAsync(c, name, price, barcode);
        return (c, await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/{barcode}")));
    }

    /// <summary>
    /// Every customer gets a 500 limit with on-account allowed; the random seven-digit phone suffix
    /// keeps customers apart, since they can also be found by phone.
    /// </summary>
    private static async Task<Guid> CustomerAsync(HttpClient c, string name) =>
        (await Ok(await c.PostAsJsonAsync("/api/v1/customers", new { name, phone = "0532" + Random.Shared.Next(1_000_000, 9_999_999), creditLimit = 500m, onAccountAllowed = true })))
        .GetProperty("id").GetGuid();

    /// <summary>
    /// Sends one line, the payments as given and a fresh requestId on each call, so two checkouts
    /// made here are never taken as replays of each other.
    /// </summary>
    private static Task<HttpResponseMessage> CheckoutAsync(HttpClient c, JsonElement product, decimal qty, params object[] payments) =>
        c.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new { lines = new[] { Line(product, qty) }, payments, requestId = Guid.NewGuid() });

    [Fact]
    public async Task on_account_sale_raises_the_debt_and_a_collection_lowers_it()
    {
        var (c, rice) = await TillAsync("Pirinç", 50m);
        var customer = await CustomerAsync(c, "Veresiye Ali");
        // Two at 50 paid in full as Credit with a customerId puts the 100 on the customer's
        // account rather than in the drawer, so the balance reads 100.
        await Ok(await CheckoutAsync(c, rice, 2, new { method = "Credit", amount = 100m, changeGiven = 0m, terminalRef = "", customerId = customer }));
        Assert.Equal(100m, (await Ok(await c.GetAsync($"/api/v1/customers/{customer}"))).GetProperty("balance").GetDecimal());

        // A collection of 40, after which the statement reads 100 debt, 40 collected and 60
        // current, over two lines: the sale and the payment.
        await Ok(await c.PostAsJsonAsync($"/api/v1/customers/{customer}/payments", new { amount = 40m, note = "Tahsilat", requestId = Guid.NewGuid(), method = "Cash" }));
        var statement = await Ok(await c.GetAsync($"/api/v1/customers/{customer}/statement"));
        Assert.Equal(100m, statement.GetProperty("totalDebt").GetDecimal());
        Assert.Equal(40m, statement.GetProperty("totalCollection").GetDecimal());
        Assert.Equal(60m, statement.GetProperty("currentBalance").GetDecimal());
        Assert.Equal(2, statement.GetProperty("lines").GetArrayLength());

        // A veresiye customer brought in by the CSV template buys on account like one created at the till.
        await Ok(await c.PostAsJsonAsync("/api/v1/customers/import/csv", new { content = "Müşteri Adı;Telefon;Devir Borcu;Veresiye Limiti\nEski Veli;05329998877;120,50;1000\n", preview = false }));
        var imported = (await Ok(await c.GetAsync("/api/v1/customers/by-phone/05329998877"))).GetProperty("id").GetGuid();
        await Ok(await CheckoutAsync(c, rice, 1, new { method = "Credit", amount = 50m, changeGiven = 0m, terminalRef = "", customerId = imported }));
        // 120.50 opening debt plus the 50 sale gives 170.50.
        Assert.Equal(170.50m, (await Ok(await c.GetAsync($"/api/v1/customers/{imported}"))).GetProperty("balance").GetDecimal());
        // Limit 1000: 170.50 owed plus 850 more is refused; the imported opening debt reads as the Opening line.
        var refused = await CheckoutAsync(c, rice, 17, new { method = "Credit", amount = 850m, changeGiven = 0m, terminalRef = "", customerId = imported });
        // 17 × 50 = 850, and 170.50 + 850 = 1020.50, which is over the 1000 limit, so the whole
        // checkout gets 400 with the limit message in its body.
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("Veresiye limiti aşılıyor", await refused.Content.ReadAsStringAsync());
        // The statement's second line is the imported opening debt.
        var opening = (await Ok(await c.GetAsync($"/api/v1/customers/{imported}/statement"))).GetProperty("lines")[1];
        Assert.Equal(("Opening", 120.50m), (opening.GetProperty("kind").GetString(), opening.GetProperty("amount").GetDecimal()));

        // A card collection lowers the debt; a statement from a later day carries the whole balance as its opening.
        await Ok(await c.PostAsJsonAsync($"/api/v1/customers/{customer}/payments", new { amount = 10m, note = "Kart", requestId = Guid.NewGuid(), method = "Card" }));
        var later = await Ok(await c.GetAsync($"/api/v1/customers/{customer}/statement?from={DateTime.UtcNow.AddDays(2):yyyy-MM-dd}"));
        Assert.Equal(50m, later.GetProperty("lines")[0].GetProperty("amount").GetDecimal());
        Assert.Equal(50m, later.GetProperty("currentBalance").GetDecimal());

        // KVKK erase is refused while debt is open; once paid off the name and phone go, the statement stays.
        Assert.Equal(HttpStatusCode.Conflict, (await c.PostAsync($"/api/v1/customers/{customer}/erase-personal-data", null)).StatusCode);
        // Erasure gets 409 while 50 is still owed; this collection brings the balance to 0, after
        // which the same erase call succeeds.
        await Ok(await c.PostAsJsonAsync($"/api/v1/customers/{customer}/payments", new { amount = 50m, note = "Kapama", requestId = Guid.NewGuid(), method = "Card" }));
        await Ok(await c.PostAsync($"/api/v1/customers/{customer}/erase-personal-data", null));
        var erased = await Ok(await c.GetAsync($"/api/v1/customers/{customer}"));
        // The name is replaced by a fixed placeholder and the phone is nulled, while the account
        // history remains.
        Assert.Equal("Silinmiş müşteri", erased.GetProperty("name").GetString());
        Assert.Equal(JsonValueKind.Null, erased.GetProperty("phone").ValueKind);
        // Collections survive erasure: 40 + 10 + 50 = 100.
        Assert.Equal(100m, (await Ok(await c.GetAsync($"/api/v1/customers/{customer}/statement"))).GetProperty("totalCollection").GetDecimal());
    }

    [Fact]
    public async Task Replayed_collection_with_the_same_requestId_is_taken_once_and_read_back_by_command_status()
    {
        var (c, _) = await TillAsync("Bulgur", 40m);
        var customer = await CustomerAsync(c, "Tekrar Can");
        // All three posts reuse this one requestId; Pay changes only the amount.
        var requestId = Guid.NewGuid();
        object Pay(decimal amount) => new { amount, note = "Tahsilat", requestId, method = "Cash" };
        var first = (await Ok(await c.PostAsJsonAsync($"/api/v1/customers/{customer}/payments", Pay(40m)))).GetProperty("paymentId").GetGuid();
        // The same id with the same body returns the first payment's id instead of taking a second
        // payment.
        Assert.Equal(first, (await Ok(await c.PostAsJsonAsync($"/api/v1/customers/{customer}/payments", Pay(40m)))).GetProperty("paymentId").GetGuid());
        // The same id with a different amount (41) is a conflict, not a new payment.
        Assert.Equal(HttpStatusCode.Conflict, (await c.PostAsJsonAsync($"/api/v1/customers/{customer}/payments", Pay(41m))).StatusCode);
        // A customer with no debt who pays 40 ends at −40, and the cash session counts 40 of
        // collection cash, which shows the replay was taken once.
        Assert.Equal(-40m, (await Ok(await c.GetAsync($"/api/v1/customers/{customer}"))).GetProperty("balance").GetDecimal());
        Assert.Equal(40m, (await Ok(await c.GetAsync("/api/v1/cash-sessions/current"))).GetProperty("customerCollectionCash").GetDecimal());
        // The command-status route reports the request as Applied, under the customer.payment
        // operation, with the payment id as its result.
        var status = await Ok(await c.GetAsync($"/api/v1/commands/{requestId}"));
        Assert.Equal(("Applied", "customer.payment", first), (status.GetProperty("status").GetString(), status.GetProperty("operation").GetString(), status.GetProperty("resultId").GetGuid()));
    }

    [Fact]
    public async Task card_sale_of_a_consenting_customer_earns_points_and_an_adjustment_changes_them()
    {
        var (c, coffee) = await TillAsync("Kahve", 100m);
        // The program is set before the sale; the test only checks that some points were earned,
        // not how many.
        await Ok(await c.PutAsJsonAsync("/api/v1/loyalty/program", new { earnPointsPerTry = 1m, redeemTryPerPoint = 0.1m, minRedeemPoints = 10, maxRedeemRatio = 0.5m }));
        var customer = await CustomerAsync(c, "Sadık Ayşe");
        // The customer grants Loyalty consent before buying, which is the consenting case the test
        // name describes.
        await Ok(await c.PostAsJsonAsync($"/api/v1/loyalty/customers/{customer}/consents", new { purpose = "Loyalty", granted = true, textVersion = "v1", requestId = Guid.NewGuid() }));

        // 2 × 100 = 200, split as 150 by card and 50 on account; the customerId on the Credit part
        // ties the sale to the customer.
        await Ok(await CheckoutAsync(c, coffee, 2,
            new { method = "Card", amount = 150m, changeGiven = 0m, terminalRef = "" },
            new { method = "Credit", amount = 50m, changeGiven = 0m, terminalRef = "", customerId = customer }));
        var view = await Ok(await c.GetAsync($"/api/v1/loyalty/customers/{customer}"));
        var earned = view.GetProperty("balance").GetInt32();
        // view.ToString() as the message prints the whole loyalty view if no points came in.
        Assert.True(earned > 0, view.ToString());

        // A −10 adjustment lowers the returned balance by exactly 10.
        var adjusted = await Ok(await c.PostAsJsonAsync($"/api/v1/loyalty/customers/{customer}/adjustments", new { points = -10, reason = "Hediye", requestId = Guid.NewGuid() }));
        Assert.Equal(earned - 10, adjusted.GetProperty("balance").GetInt32());
    }

    [Fact]
    public async Task refund_of_a_card_and_gift_card_sale_returns_the_gift_card_part_and_the_card_part_in_full()
    {
        var (c, tea) = await TillAsync("Çay", 25m);
        // A batch of one card with a fixed 100; its number is read from the batch's card list and
        // activated with 100 in cash.
        var batch = await Ok(await c.PostAsJsonAsync("/api/v1/gift-cards/batches", new { name = "İade", count = 1, fixedAmount = 100m }));
        var number = (await Ok(await c.GetAsync($"/api/v1/gift-cards/batches/{batch.GetProperty("batchId").GetGuid()}/cards"))).GetProperty("cards")[0].GetProperty("number").GetString();
        await Ok(await c.PostAsJsonAsync("/api/v1/gift-cards/activate", new { number, amount = 100m, loadMethod = "Cash", requestId = Guid.NewGuid() }));
        // 4 × 25 = 100, paid 40 by card and 60 from the gift card, which leaves the card at 40.
        var saleId = (await Ok(await CheckoutAsync(c, tea, 4,
            new { method = "Card", amount = 40m, changeGiven = 0m, terminalRef = "" },
            new { method = "GiftCard", amount = 60m, changeGiven = 0m, terminalRef = "", giftCardNumber = number }))).GetProperty("saleId").GetGuid();
        // The sale has a single line, so item 0 is the tea line that both refunds point at.
        var itemId = (await Ok(await c.GetAsync($"/api/v1/sales/{saleId}/items")))[0].GetProperty("id").GetGuid();

        // 75 back: 60 to the gift card, 15 to the bank card; then the last 25 goes to the bank card (15 + 25 = 40 paid by card).
        foreach (var qty in new[] { 3m, 1m })
        {
            // Both refunds ask for Card, yet the final gift-card balance of 100 shows the
            // gift-card part still went back to the gift card.
            await Ok(await c.PostAsJsonAsync($"/api/v1/sales/{saleId}/refunds", new { lines = new[] { new { originalSaleItemId = itemId, quantity = qty } }, reason = "Bozuk", refundMethod = "Card" }));
        }

        // 40 left after the sale plus the 60 returned gives 100.
        Assert.Equal(100m, (await Ok(await c.GetAsync($"/api/v1/gift-cards/lookup?number={number}"))).GetProperty("balance").GetDecimal());
        // Once all four units are returned, the sale reads Refunded.
        Assert.Equal("Refunded", (await Ok(await c.GetAsync($"/api/v1/sales/{saleId}"))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task open_amount_card_is_sold_by_load_topped_up_and_reads_its_ledger()
    {
        var (c, soap) = await TillAsync("Sabun", 50m);
        // No fixedAmount is given, so this card has an open amount.
        var batch = await Ok(await c.PostAsJsonAsync("/api/v1/gift-cards/batches", new { name = "Serbest", count = 1 }));
        var number = (await Ok(await c.GetAsync($"/api/v1/gift-cards/batches/{batch.GetProperty("batchId").GetGuid()}/cards"))).GetProperty("cards")[0].GetProperty("number").GetString();
        // Activate is refused with 403 for this open-amount card; it takes its value through load
        // instead.
        Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsJsonAsync("/api/v1/gift-cards/activate", new { number, amount = 150m, loadMethod = "Card" })).StatusCode);

        // The first load of 150 by card makes the card Active.
        Assert.Equal("Active", (await Ok(await c.PostAsJsonAsync("/api/v1/gift-cards/load", new { number, amount = 150m, loadMethod = "Card" }))).GetProperty("status").GetString());
        await Ok(await CheckoutAsync(c, soap, 1, new { method = "GiftCard", amount = 50m, changeGiven = 0m, terminalRef = "", giftCardNumber = number }));
        // The card is blocked and then unblocked; the later load returning spendable true shows it
        // is usable again.
        await Ok(await c.PostAsJsonAsync("/api/v1/gift-cards/block", new { number, block = true, reason = "Kontrol" }));
        await Ok(await c.PostAsJsonAsync("/api/v1/gift-cards/block", new { number, block = false }));
        var topped = await Ok(await c.PostAsJsonAsync("/api/v1/gift-cards/load", new { number, amount = 25m, loadMethod = "Cash" }));
        // 150 − 50 + 25 = 125.
        Assert.Equal((125m, true), (topped.GetProperty("balance").GetDecimal(), topped.GetProperty("spendable").GetBoolean()));
        // The ledger comes back newest first; each tuple is entry type, signed amount and balance
        // after.
        var ledger = (await Ok(await c.GetAsync($"/api/v1/gift-cards/ledger?number={number}"))).EnumerateArray()
            .Select(e => (e.GetProperty("entryType").GetString(), e.GetProperty("amount").GetDecimal(), e.GetProperty("balanceAfter").GetDecimal())).ToList();
        Assert.Equal(new[] { ("Load", 25m, 125m), ("Spend", -50m, 100m), ("Load", 150m, 150m) }, ledger);
        var summary = await Ok(await c.GetAsync("/api/v1/cash-sessions/current"));
        // The session splits gift-card loads by how they were paid (25 cash, 150 card) and counts
        // the 50 spent separately.
        Assert.Equal((25m, 150m, 50m, 125m), (summary.GetProperty("giftCardLoadCash").GetDecimal(), summary.GetProperty("giftCardLoadCard").GetDecimal(),
            summary.GetProperty("giftCardSpent").GetDecimal(), summary.GetProperty("expectedCash").GetDecimal()));
    }

    [Fact]
    public async Task gift_card_is_sold_spent_and_once_blocked_refused()
    {
        var (c, cake) = await TillAsync("Pasta", 60m);
        var batch = await Ok(await c.PostAsJsonAsync("/api/v1/gift-cards/batches", new { name = "Bayram", count = 1, fixedAmount = 100m }));
        var cards = await Ok(await c.GetAsync($"/api/v1/gift-cards/batches/{batch.GetProperty("batchId").GetGuid()}/cards"));
        var number = cards.GetProperty("cards")[0].GetProperty("number").GetString();

        var sold = await Ok(await c.PostAsJsonAsync("/api/v1/gift-cards/activate", new { number, amount = 100m, loadMethod = "Cash", requestId = Guid.NewGuid() }));
        Assert.Equal("Active", sold.GetProperty("status").GetString());
        // One cake at 60 paid entirely from the card: 100 − 60 = 40.
        await Ok(await CheckoutAsync(c, cake, 1, new { method = "GiftCard", amount = 60m, changeGiven = 0m, terminalRef = "", giftCardNumber = number }));
        Assert.Equal(40m, (await Ok(await c.GetAsync($"/api/v1/gift-cards/lookup?number={number}"))).GetProperty("balance").GetDecimal());

        await Ok(await c.PostAsJsonAsync("/api/v1/gift-cards/block", new { number, block = true, reason = "Kayıp" }));
        // Half a cake for 30 against the blocked card fails, and the balance staying at 40 shows
        // nothing was taken.
        var refused = await CheckoutAsync(c, cake, 0.5m, new { method = "GiftCard", amount = 30m, changeGiven = 0m, terminalRef = "", giftCardNumber = number });
        Assert.False(refused.IsSuccessStatusCode);
        Assert.Equal(40m, (await Ok(await c.GetAsync($"/api/v1/gift-cards/lookup?number={number}"))).GetProperty("balance").GetDecimal());
    }
}

/// <summary>Reservations (TableManagement) and the kitchen print queue (tables and orders need Sales and
/// Restoran together), which no single trial grants, so the class runs with <see cref="LicensedApp"/>.</summary>
public class CustomerJobsLicensedTests(LicensedApp app) : IClassFixture<LicensedApp>
{
    /// <summary>
    /// Creates a four-seat table in section Salon and returns its id.
    /// </summary>
    private static async Task<Guid> TableAsync(HttpClient c, string code) =>
        (await Ok(await c.PostAsJsonAsync("/api/v1/tables/management", new { code, name = "Masa " + code, section = "Salon", capacity = 4 }))).GetProperty("id").GetGuid();

    /// <summary>
    /// Every booking is for 3 people over 90 minutes with the same contact; tableIds may be empty,
    /// as in the later and late bookings.
    /// </summary>
    private static async Task<JsonElement> BookAsync(HttpClient c, DateTime startsAtUtc, params Guid[] tableIds) =>
        await Ok(await c.PostAsJsonAsync("/api/v1/reservations",
            new { partySize = 3, startsAtUtc, durationMinutes = 90, customerName = "Mehmet Yılmaz", customerPhone = "05321234567", tableIds, requestId = Guid.NewGuid() }));

    [Fact]
    public async Task reservation_is_booked_seated_cancelled_marked_no_show_and_erased()
    {
        var c = await OpenTillAsync(app);
        var table = await TableAsync(c, "R1");
        // Booked from +10 to +100 minutes on table R1.
        var seated = await BookAsync(c, DateTime.UtcNow.AddMinutes(10), table);
        Assert.Equal("Booked", seated.GetProperty("status").GetString());
        // +40 to +100 minutes overlaps the first booking on the same table, so the request gets
        // 409.
        var clash = await c.PostAsJsonAsync("/api/v1/reservations", new { partySize = 2, startsAtUtc = DateTime.UtcNow.AddMinutes(40), durationMinutes = 60, customerName = "Ece", tableIds = new[] { table }, requestId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.Conflict, clash.StatusCode);
        // Seating opens a visit, so visitId comes back set.
        var s = await Ok(await c.PostAsJsonAsync($"/api/v1/reservations/{seated.GetProperty("id").GetGuid()}/seat", new { tableIds = new[] { table }, guestCount = 3 }));
        Assert.Equal("Seated", s.GetProperty("status").GetString());
        Assert.NotEqual(JsonValueKind.Null, s.GetProperty("visitId").ValueKind);

        // A booking a day ahead with no tables, then cancelled.
        var later = await BookAsync(c, DateTime.UtcNow.AddDays(1));
        Assert.Equal("Cancelled", (await Ok(await c.PostAsync($"/api/v1/reservations/{later.GetProperty("id").GetGuid()}/cancel", null))).GetProperty("status").GetString());
        // Starts 30 minutes in the past, which is the case marked as no-show here.
        var late = await BookAsync(c, DateTime.UtcNow.AddMinutes(-30));
        var lateId = late.GetProperty("id").GetGuid();
        Assert.Equal("NoShow", (await Ok(await c.PostAsync($"/api/v1/reservations/{lateId}/no-show", null))).GetProperty("status").GetString());

        // After erasure piiErasedAtUtc is set, and neither the erase response nor a fresh GET
        // contains the guest's name or phone.
        var erased = await Ok(await c.PostAsync($"/api/v1/reservations/{lateId}/erase-personal-data", null));
        Assert.NotEqual(JsonValueKind.Null, erased.GetProperty("piiErasedAtUtc").ValueKind);
        Assert.DoesNotContain("Mehmet", erased.ToString());
        Assert.DoesNotContain("05321234567", (await Ok(await c.GetAsync($"/api/v1/reservations/{lateId}"))).ToString());
    }

    [Fact]
    public async Task kitchen_print_job_reaches_the_printer_is_reprinted_with_a_reason_and_alerts_clear()
    {
        // Port 0 lets the OS pick a free loopback port; it is read back below and given to the
        // printer record.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Every slip the printer receives, one string (Latin-1) per connection.
            var slips = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // Background loop that reads each connection until the sender closes it, so each
            // connection yields one slip; listener.Stop in finally ends the wait for the next
            // connection.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await listener.AcceptTcpClientAsync();
                    using var ms = new MemoryStream();
                    await client.GetStream().CopyToAsync(ms);
                    slips.Enqueue(System.Text.Encoding.Latin1.GetString(ms.ToArray()));
                }
            });
            // Polls every 200 ms for up to 30 s for any slip containing text; it searches every
            // slip received so far, not only new ones, and throws TimeoutException with the text.
            async Task<string> SlipAsync(string text)
            {
                for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; await Task.Delay(200))
                    if (slips.FirstOrDefault(s => s.Contains(text)) is { } slip) return slip;
                throw new TimeoutException(text);
            }
            var c = await OpenTillAsync(app);
            // Registers a network kitchen printer aimed at the listener's address and port.
            await Ok(await c.PostAsJsonAsync("/api/v1/printing/printers", new { name = "Mutfak", role = "Kitchen", transport = "Network", target = "127.0.0.1", port }));
            var (productId, unitId) = await c.CreateProductAsync("Lahmacun", 80m);
            // Adding two items to a table's bill is what queues the kitchen ticket; the test makes
            // no separate print call.
            var saleId = (await Ok(await c.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new
            {
                tableId = await TableAsync(c, "P1"), requestId = Guid.NewGuid(),
                newLines = new[] { new { productId, unitId, taxId = Tax, productName = "Lahmacun", unitPrice = 80m, quantity = 2m } },
            }))).GetProperty("saleId").GetGuid();
            // Waits for the slip containing MUTFAK and checks that it lists 2 x Lahmacun.
            Assert.Contains("2 x Lahmacun", await SlipAsync("MUTFAK"));

            // Single means exactly one print job exists at this point.
            var job = (await Ok(await c.GetAsync("/api/v1/printing/jobs"))).EnumerateArray().Single();
            Assert.Equal("KitchenTicket", job.GetProperty("kind").GetString());
            var jobId = job.GetProperty("id").GetGuid();
            // A reason of only whitespace is rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync($"/api/v1/printing/jobs/{jobId}/reprint", new { reason = " " })).StatusCode);
            var reprint = await Ok(await c.PostAsJsonAsync($"/api/v1/printing/jobs/{jobId}/reprint", new { reason = "Kağıt sıkıştı" }));
            Assert.Equal(jobId, reprint.GetProperty("reprintOf").GetGuid());
            Assert.Equal("Kağıt sıkıştı", reprint.GetProperty("reprintReason").GetString());
            // The reprint gets a copy number of at least 1.
            Assert.True(reprint.GetProperty("copyNumber").GetInt32() >= 1);
            // The exceptions report names who reprinted it.
            var reprints = (await Ok(await c.GetAsync($"/api/v1/reports/exceptions?from={OperationsApi.Today}&to={OperationsApi.Today}"))).GetProperty("reprints");
            // The report's only reprint entry carries the till user's display name.
            Assert.Equal("Yönetici", reprints.EnumerateArray().Single().GetProperty("userName").GetString());

            // The bill is voided; the kitchen's void slip, reprinted, is still the void slip.
            await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/void", new { reasonCode = "OTHER", reasonText = "Müşteri gitti", requestId = Guid.NewGuid() }));
            // The void queues a second kitchen job of kind KitchenVoid, printed as a slip
            // containing IPTAL.
            await SlipAsync("IPTAL");
            var voidJob = (await Ok(await c.GetAsync("/api/v1/printing/jobs"))).EnumerateArray().Single(j => j.GetProperty("kind").GetString() == "KitchenVoid");
            await Ok(await c.PostAsJsonAsync($"/api/v1/printing/jobs/{voidJob.GetProperty("id").GetGuid()}/reprint", new { reason = "Okunmadı" }));
            // Latin-1 has no dotless ı, so the search text stops just before it; the reprinted
            // void slip must still contain IPTAL.
            Assert.Contains("IPTAL", await SlipAsync("Neden: Okunmad"));

            // resolve-all is posted with a null status, and afterwards every alert count in the
            // summary reads 0.
            await Ok(await c.PostAsJsonAsync("/api/v1/printing/jobs/resolve-all", new { status = (string?)null }));
            var summary = await Ok(await c.GetAsync("/api/v1/printing/jobs/summary"));
            Assert.All(summary.GetProperty("alerts").EnumerateObject(), a => Assert.Equal(0, a.Value.GetInt32()));
            // After resolving, the alerts listing still returns a JSON array.
            Assert.Equal(JsonValueKind.Array, (await Ok(await c.GetAsync("/api/v1/printing/alerts"))).ValueKind);
        }
        finally { listener.Stop(); }
    }
}
