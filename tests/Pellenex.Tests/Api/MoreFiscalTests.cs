using System.Net.Http.Json;
using System.Security.Cryptography;
using Pellenex.Fiscal.Contracts;
using Xunit;
using static Pellenex.Tests.Api.CatalogTests;
using static Pellenex.Tests.Api.SellingRetailTests;

namespace Pellenex.Tests.Api;

/// <summary>Job 64: fiscal checkout with the test playing the bridge agent (its key approved, its result signed). The
/// Bridge module comes with no trial, so the class runs with every module granted.</summary>
public class MoreFiscalTests(LicensedApp app) : IClassFixture<LicensedApp>
{
    [Fact]
    public async Task Job64_prepared_basket_completed_by_the_signed_agent_result_writes_the_sale()
    {
        var c = await OpenTillAsync(app);
        var barcode = "869" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        await CreateProductAsync(c, "Lahmacun", 75m, barcode);
        var product = await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/{barcode}"));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var device = await Ok(await c.PostAsJsonAsync("/api/v1/fiscal/devices/sync", new
        {
            vendor = "Ingenico", model = "IWE280", serialNo = "JI20002", firmwareVersion = "1.0",
            sections = new[] { new { sectionNo = 1, name = "KDV 20", taxRateBp = 2000 } }, readAtUtc = DateTime.UtcNow,
            agentPublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
        }));
        var fingerprint = device.GetProperty("agentKey").GetProperty("pendingFingerprint").GetString();
        await Ok(await c.PostAsJsonAsync("/api/v1/fiscal/devices/agent-key/approve", new { fingerprint }));
        await Ok(await c.PutAsJsonAsync("/api/v1/fiscal/terminal/mode", new { mode = "Agent" }));
        await Ok(await c.PutAsJsonAsync("/api/v1/fiscal/section-maps/rates", new { rates = new[] { new { taxRateBp = 2000, sectionNo = 1 } } }));

        var prepared = await Ok(await c.PostAsJsonAsync("/api/v1/fiscal/checkout/prepare", new
        {
            lines = new[] { Line(product, 2) },
            payments = new[] { new { method = "Cash", amount = 150m, changeGiven = 0m, terminalRef = "" } },
        }));
        var txId = prepared.GetProperty("transactionId").GetGuid();
        var basket = prepared.GetProperty("basket");
        Assert.Equal(15000, basket.GetProperty("totalKurus").GetInt64());
        Assert.Equal("Prepared", (await Ok(await c.GetAsync($"/api/v1/fiscal/transactions/{txId}"))).GetProperty("status").GetString());

        var result = FiscalResultSigning.Sign(new FiscalResult(txId, basket.GetProperty("basketId").GetGuid(), FiscalResultStatus.Success, null,
            "0042", "0007", null, "JI20002", null, DateTime.UtcNow, 15000, [new FiscalPaymentResult(FiscalPaymentType.Cash, 15000)]), key);
        var done = await Ok(await c.PostAsJsonAsync($"/api/v1/fiscal/transactions/{txId}/complete", result));
        Assert.Equal("Completed", done.GetProperty("status").GetString());
        var sale = await Ok(await c.GetAsync($"/api/v1/sales/{done.GetProperty("saleId").GetGuid()}"));
        Assert.Equal("Paid", sale.GetProperty("status").GetString());
        Assert.Equal(150m, sale.GetProperty("grandTotal").GetDecimal());
    }
}
