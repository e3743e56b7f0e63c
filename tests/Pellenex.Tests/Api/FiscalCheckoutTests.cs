/*
 * Exercises the fiscal checkout path: the server prepares a basket, the basket is printed
 * elsewhere and the outcome is reported back, and the sale is written only when it completes. In
 * the agent tests the test holds the device's P-256 key from AgentDeviceAsync, signs FiscalResult
 * objects with FiscalResultSigning and posts them to the complete route. In the TSM test a test
 * HTTP server receives the order, and TsmPollService is run by hand until the transaction
 * completes. Each test starts from TillWithProductAsync and sets up the device or TSM before
 * prepare, since the terminal mode decides the channel.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Pellenex.Application.Fiscal.Tsm;
using Pellenex.Fiscal.Contracts;
using Pellenex.Tests.Integrations;
using Xunit;
using static Pellenex.Tests.Api.CatalogTests;
using static Pellenex.Tests.Api.SellingRetailTests;

namespace Pellenex.Tests.Api;

/// <summary>Fiscal checkout with the test playing the bridge agent (its key approved, its result signed). The
/// Bridge module comes with no trial, so the class runs with every module granted, against the stand-ins (TSM).</summary>
[Collection(StubCollection.Name)]
public class FiscalCheckoutTests(StubbedLicensedApp app, StubServer stubs) : IClassFixture<StubbedLicensedApp>
{
    [Fact]
    public async Task prepared_basket_completed_by_the_signed_agent_result_writes_the_sale()
    {
        var (c, product) = await TillWithProductAsync("Lahmacun", 75m);
        // The key has to outlive every Sign call in the test; using disposes it at the end.
        using var key = await AgentDeviceAsync(c);

        // 100 in cash and 50 by meal card (a custom payment type travels as Voucher).
        var mealCard = (await Ok(await c.PostAsync("/api/v1/payment-methods/meal-cards/ensure", null))).EnumerateArray()
            .First(m => m.GetProperty("operatorCode").GetString() == "MULTINET");
        // 2 × 75 = 150, paid 100 in cash and 50 by meal card.
        var prepared = await Ok(await c.PostAsJsonAsync("/api/v1/fiscal/checkout/prepare", new
        {
            lines = new[] { Line(product, 2) },
            payments = new object[]
            {
                new { method = "Cash", amount = 100m, changeGiven = 0m, terminalRef = "" },
                new { method = "Voucher", amount = 50m, changeGiven = 0m, terminalRef = "", paymentMethodId = mealCard.GetProperty("id").GetGuid() },
            },
        }));
        var txId = prepared.GetProperty("transactionId").GetGuid();
        var basket = prepared.GetProperty("basket");
        // Amounts are sent in kuruş, so 150 becomes 15000.
        Assert.Equal(15000, basket.GetProperty("totalKurus").GetInt64());
        // The Voucher part that carries a meal-card paymentMethodId goes to the device as
        // MealCard.
        Assert.Equal("MealCard", basket.GetProperty("requestedPayments")[1].GetProperty("type").GetString());
        // Prepare writes no sale; the transaction stays Pending until a signed result comes back.
        Assert.Equal("Pending", (await Ok(await c.GetAsync($"/api/v1/fiscal/transactions/{txId}"))).GetProperty("status").GetString());

        // The result repeats the transaction and basket ids, the 15000 total and payments of 10000
        // + 5000 that match what was prepared, and is signed with the approved key.
        var result = FiscalResultSigning.Sign(new FiscalResult(txId, basket.GetProperty("basketId").GetGuid(), FiscalResultStatus.Success, null,
            "0042", "0007", null, "JI20002", null, DateTime.UtcNow, 15000,
            [new FiscalPaymentResult(FiscalPaymentType.Cash, 10000), new FiscalPaymentResult(FiscalPaymentType.MealCard, 5000, PaymentNo: 2, OperatorCode: "MULTINET")]), key);
        var done = await Ok(await c.PostAsJsonAsync($"/api/v1/fiscal/transactions/{txId}/complete", result));
        Assert.Equal("Completed", done.GetProperty("status").GetString());
        var sale = await Ok(await c.GetAsync($"/api/v1/sales/{done.GetProperty("saleId").GetGuid()}"));
        Assert.Equal("Paid", sale.GetProperty("status").GetString());
        Assert.Equal(150m, sale.GetProperty("grandTotal").GetDecimal());
        var paid = (await Ok(await c.GetAsync($"/api/v1/sales/{done.GetProperty("saleId").GetGuid()}/receipt"))).GetProperty("payments");
        // The receipt shows the meal card's own method name rather than Voucher.
        Assert.Equal("Multinet", paid[1].GetProperty("method").GetString());

        // The device can't tell whether the next receipt printed; a manager finds it on the device and resolves it.
        var next = await Ok(await c.PostAsJsonAsync("/api/v1/fiscal/checkout/prepare", new
        {
            lines = new[] { Line(product, 1) },
            payments = new[] { new { method = "Cash", amount = 75m, changeGiven = 0m, terminalRef = "" } },
        }));
        var nextId = next.GetProperty("transactionId").GetGuid();
        // Error with Uncertain set and no receipt numbers is the case where the device can't tell
        // whether the receipt printed.
        var uncertain = FiscalResultSigning.Sign(new FiscalResult(nextId, next.GetProperty("basket").GetProperty("basketId").GetGuid(),
            FiscalResultStatus.Error, null, null, null, null, "JI20002", null, DateTime.UtcNow, 7500, [], Uncertain: true), key);
        // Such a result leaves the transaction NeedsAttention instead of failing it.
        Assert.Equal("NeedsAttention", (await Ok(await c.PostAsJsonAsync($"/api/v1/fiscal/transactions/{nextId}/complete", uncertain))).GetProperty("status").GetString());
        // Resolving as ReceiptIssued with a receipt number writes the sale, which then reads Paid.
        var resolved = await Ok(await c.PostAsJsonAsync($"/api/v1/fiscal/transactions/{nextId}/resolve", new { outcome = "ReceiptIssued", receiptNo = "0043" }));
        var resolvedSale = await Ok(await c.GetAsync($"/api/v1/sales/{resolved.GetProperty("saleId").GetGuid()}"));
        Assert.Equal("Paid", resolvedSale.GetProperty("status").GetString());
    }

    [Fact]
    public async Task tsm_checkout_places_an_order_at_the_tsm_and_completes_when_it_closes()
    {
        var (c, product) = await TillWithProductAsync("Ayran", 30m);
        // A random device serial; registering a match for it on the test server lets the TSM
        // settings below find it.
        var csn = "TS" + Random.Shared.Next(100_000, 999_999);
        await stubs.Http.PostAsJsonAsync("/test/tsm/matches", new { id = "m-" + csn, name = "Şube 1", taxPayerTitle = "X", taxPayerNo = "1", csn = new[] { csn } });
        await Ok(await c.PutAsJsonAsync("/api/v1/fiscal/tsm/settings", new { email = "kasa@ornek.com", password = "parola", csn, allDevices = false }));
        // Tsm mode makes prepare send the basket to the TSM rather than to an agent.
        await Ok(await c.PutAsJsonAsync("/api/v1/fiscal/terminal/mode", new { mode = "Tsm" }));

        var prepared = await Ok(await c.PostAsJsonAsync("/api/v1/fiscal/checkout/prepare", new
        {
            lines = new[] { Line(product, 2) },
            payments = new[] { new { method = "Card", amount = 60m, changeGiven = 0m, terminalRef = "" } },
        }));
        Assert.Equal("Tsm", prepared.GetProperty("channel").GetString());
        var txId = prepared.GetProperty("transactionId").GetGuid();
        // Prepare has placed exactly one order for this match; marking it CLOSED with receipt and
        // Z numbers is what the poller picks up.
        var order = Assert.Single((await stubs.Http.GetFromJsonAsync<JsonElement>("/test/tsm/orders")).EnumerateArray(), o => o.GetProperty("matchId").GetString() == "m-" + csn);
        await stubs.Http.PostAsJsonAsync($"/test/tsm/orders/{order.GetProperty("id").GetString()}", new { status = "CLOSED", receiptNo = "12", zNo = "3" });

        JsonElement tx;
        // Each round runs one poll in a fresh DI scope and re-reads the transaction, with 500 ms
        // between rounds; after 20 s the loop stops and the assert below fails with the last
        // status.
        for (var until = DateTime.UtcNow.AddSeconds(20); ; await Task.Delay(500))
        {
            await Integration.InScopeAsync(app, sp => sp.GetRequiredService<TsmPollService>().RunOnceAsync());
            tx = await Ok(await c.GetAsync($"/api/v1/fiscal/transactions/{txId}"));
            if (tx.GetProperty("status").GetString() == "Completed" || DateTime.UtcNow > until) break;
        }
        Assert.Equal("Completed", tx.GetProperty("status").GetString());
        Assert.Equal("Paid", (await Ok(await c.GetAsync($"/api/v1/sales/{tx.GetProperty("saleId").GetGuid()}"))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task table_bill_closed_on_account_through_the_device_raises_the_customer_debt()
    {
        var (c, product) = await TillWithProductAsync("Pide", 90m);
        using var key = await AgentDeviceAsync(c);
        // The 500 limit covers the 90 bill.
        var customer = (await Ok(await c.PostAsJsonAsync("/api/v1/customers", new { name = "Veresiye Veli", phone = "0532" + Random.Shared.Next(1_000_000, 9_999_999), creditLimit = 500m, onAccountAllowed = true })))
            .GetProperty("id").GetGuid();
        var table = (await Ok(await c.PostAsJsonAsync("/api/v1/tables/management", new { code = "F1", name = "Masa F1", section = "Salon", capacity = 4 }))).GetProperty("id").GetGuid();
        // The bill is first opened at a new table; prepare-close then sends that existing sale to
        // the device.
        var saleId = (await Ok(await c.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new { tableId = table, newLines = new[] { Line(product, 1) }, requestId = Guid.NewGuid() })))
            .GetProperty("saleId").GetGuid();

        var prepared = await Ok(await c.PostAsJsonAsync($"/api/v1/fiscal/sales/{saleId}/prepare-close", new
        {
            payments = new[] { new { method = "OnAccount", amount = 90m, changeGiven = 0m, terminalRef = "", customerId = customer } },
        }));
        var txId = prepared.GetProperty("transactionId").GetGuid();
        var basket = prepared.GetProperty("basket");
        // The device prints and reports back the payment type it was given.
        var type = Enum.Parse<FiscalPaymentType>(basket.GetProperty("requestedPayments")[0].GetProperty("type").GetString()!);
        var result = FiscalResultSigning.Sign(new FiscalResult(txId, basket.GetProperty("basketId").GetGuid(), FiscalResultStatus.Success, null,
            "0051", "0007", null, "JI20002", null, DateTime.UtcNow, 9000, [new FiscalPaymentResult(type, 9000)]), key);
        Assert.Equal("Completed", (await Ok(await c.PostAsJsonAsync($"/api/v1/fiscal/transactions/{txId}/complete", result))).GetProperty("status").GetString());
        // Completion books the on-account part as 90 of customer debt.
        Assert.Equal(90m, (await Ok(await c.GetAsync($"/api/v1/customers/{customer}"))).GetProperty("balance").GetDecimal());
    }

    [Fact]
    public async Task transfer_payment_printed_on_the_device_stays_a_transfer_in_the_sale()
    {
        var (c, product) = await TillWithProductAsync("Künefe", 80m);
        using var key = await AgentDeviceAsync(c);
        var prepared = await Ok(await c.PostAsJsonAsync("/api/v1/fiscal/checkout/prepare", new
        {
            lines = new[] { Line(product, 1) },
            payments = new[] { new { method = "TransferEft", amount = 80m, changeGiven = 0m, terminalRef = "" } },
        }));
        var txId = prepared.GetProperty("transactionId").GetGuid();
        var basket = prepared.GetProperty("basket");
        // The device has no transfer type: the part prints as 'other' and comes back so.
        Assert.Equal("Other", basket.GetProperty("requestedPayments")[0].GetProperty("type").GetString());
        var result = FiscalResultSigning.Sign(new FiscalResult(txId, basket.GetProperty("basketId").GetGuid(), FiscalResultStatus.Success, null,
            "0061", "0007", null, "JI20002", null, DateTime.UtcNow, 8000, [new FiscalPaymentResult(FiscalPaymentType.Other, 8000)]), key);
        var done = await Ok(await c.PostAsJsonAsync($"/api/v1/fiscal/transactions/{txId}/complete", result));
        var paid = (await Ok(await c.GetAsync($"/api/v1/sales/{done.GetProperty("saleId").GetGuid()}/receipt"))).GetProperty("payments");
        // The device's Other is mapped back to the requested TransferEft in the stored sale.
        Assert.Equal("TransferEft", paid[0].GetProperty("method").GetString());
    }

    /// <summary>An Ingenico device synced with the agent's key, the key approved, the till in Agent mode.</summary>
    private static async Task<ECDsa> AgentDeviceAsync(HttpClient c)
    {
        // Its public half goes to the server as base64 SubjectPublicKeyInfo.
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var device = await Ok(await c.PostAsJsonAsync("/api/v1/fiscal/devices/sync", new
        {
            vendor = "Ingenico", model = "IWE280", serialNo = "JI20002", firmwareVersion = "1.0",
            sections = new[] { new { sectionNo = 1, name = "KDV 20", taxRateBp = 2000 } }, readAtUtc = DateTime.UtcNow,
            agentPublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
        }));
        // Sync only records the key as pending; the fingerprint it returns is approved before any
        // result is signed.
        var fingerprint = device.GetProperty("agentKey").GetProperty("pendingFingerprint").GetString();
        await Ok(await c.PostAsJsonAsync("/api/v1/fiscal/devices/agent-key/approve", new { fingerprint }));
        // Switches the till to Agent mode, then maps the 20% rate (2000 basis points) to section
        // 1, the only section synced.
        await Ok(await c.PutAsJsonAsync("/api/v1/fiscal/terminal/mode", new { mode = "Agent" }));
        await Ok(await c.PutAsJsonAsync("/api/v1/fiscal/section-maps/rates", new { rates = new[] { new { taxRateBp = 2000, sectionNo = 1 } } }));
        return key;
    }

    /// <summary>A till with its shift open, and a product to sell on it.</summary>
    private async Task<(HttpClient, JsonElement)> TillWithProductAsync(string name, decimal price)
    {
        var c = await OpenTillAsync(app);
        // The same 13-character random barcode as in the other test classes keeps products apart
        // on the shared app.
        var barcode = "869" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        await CreateProductAsync(c, name, price, barcode);
        return (c, await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/{barcode}")));
    }
}
