using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static Pellenex.Tests.Api.CatalogTests;

namespace Pellenex.Tests.Api;

/// <summary>Purchase invoices and income/expense entries under the real Restoran trial (they need a valid licence and a manager, no module).</summary>
public class BackOfficeTests(PellenexApp app) : IClassFixture<PellenexApp>
{
    private async Task<HttpClient> AdminAsync()
    {
        await app.EnsureTrialAsync("Restoran");
        return await app.LoginAdminAsync();
    }

    [Fact]
    public async Task on_account_purchase_invoice_stocks_in_and_payment_lowers_the_supplier_balance()
    {
        var c = await AdminAsync();
        var barcode = "869" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        var productId = await CreateProductAsync(c, "Un", 30m, barcode);
        var supplier = (await Ok(await c.PostAsJsonAsync("/api/v1/suppliers", new { name = "Değirmen A.Ş.", phone = "5551112233", taxNo = "1234567890" }))).GetProperty("id").GetGuid();
        var invoice = await Ok(await c.PostAsJsonAsync("/api/v1/purchase-invoices", new
        {
            supplierId = supplier, invoiceNo = "F-001", invoiceDate = OperationsApi.Today, isOnAccount = true,
            lines = new[] { new { productId, quantity = 10m, unitCost = 20m, taxRate = 0.10m } },
        }));
        var detail = await Ok(await c.GetAsync($"/api/v1/purchase-invoices/{invoice.GetProperty("id").GetGuid()}"));
        Assert.Equal(220m, detail.GetProperty("grandTotal").GetDecimal());
        Assert.Equal("Un", Assert.Single(detail.GetProperty("items").EnumerateArray()).GetProperty("productNameSnapshot").GetString());
        Assert.Single((await Ok(await c.GetAsync($"/api/v1/purchase-invoices?supplierId={supplier}"))).EnumerateArray());
        var product = await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/{barcode}"));
        Assert.Equal(60m, product.GetProperty("stockQuantity").GetDecimal());

        await Ok(await c.PostAsJsonAsync($"/api/v1/suppliers/{supplier}/payments", new { amount = 100m, note = "Havale" }));
        var row = (await Ok(await c.GetAsync("/api/v1/suppliers"))).EnumerateArray().Single(s => s.GetProperty("id").GetGuid() == supplier);
        Assert.Equal(120m, row.GetProperty("balance").GetDecimal());
    }

    [Fact]
    public async Task income_and_expense_entries_are_listed_with_totals_and_deleted()
    {
        var c = await AdminAsync();
        var rent = (await Ok(await c.PostAsJsonAsync("/api/v1/finance/types", new { name = "Kira", kind = "Expense" }))).GetProperty("id").GetGuid();
        var tip = (await Ok(await c.PostAsJsonAsync("/api/v1/finance/types", new { name = "Etkinlik", kind = "Income" }))).GetProperty("id").GetGuid();
        var day = OperationsApi.Today;
        var rentEntry = (await Ok(await c.PostAsJsonAsync("/api/v1/finance/entries", new { typeId = rent, amount = 5000m, entryDate = day, note = "Aralık" }))).GetProperty("id").GetGuid();
        await Ok(await c.PostAsJsonAsync("/api/v1/finance/entries", new { typeId = tip, amount = 1200m, entryDate = day }));
        var book = await Ok(await c.GetAsync($"/api/v1/finance/entries?from={day}&to={day}"));
        Assert.Equal(2, book.GetProperty("items").GetArrayLength());
        Assert.Equal(1200m, book.GetProperty("totalIncome").GetDecimal());
        Assert.Equal(5000m, book.GetProperty("totalExpense").GetDecimal());
        Assert.Single((await Ok(await c.GetAsync($"/api/v1/finance/entries?from={day}&to={day}&kind=Expense"))).GetProperty("items").EnumerateArray());
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, (await c.GetAsync("/api/v1/finance/entries?kind=Bogus")).StatusCode);
        await Ok(await c.DeleteAsync($"/api/v1/finance/entries/{rentEntry}"));
        Assert.Equal(0m, (await Ok(await c.GetAsync($"/api/v1/finance/entries?from={day}&to={day}"))).GetProperty("totalExpense").GetDecimal());
    }
}
