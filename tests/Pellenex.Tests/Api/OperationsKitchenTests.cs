/*
 * Drives the kitchen and approval endpoints over HTTP against one LicensedApp fixture, and so one
 * database, shared by every test in the class. OrderAsync is the common setup: it creates the sale
 * and its kitchen ticket, which the tests then follow to a station printer, void under a manager
 * approval, or watch arrive as hub events. Each test logs in under its own till name and uses its
 * own table code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Pellenex.Tests.Api;

/// <summary>Station routing of kitchen tickets, a manager approval (Kitchen and Sales modules, which no trial grants).</summary>
public class OperationsKitchenTests(LicensedApp app) : IClassFixture<LicensedApp>
{
    /// <summary>
    /// Builds one open restaurant sale in this order: a product at 150 named after code, an
    /// optional routing rule, a table with that code, then one line of quantity 2 sent through
    /// add-items. It returns the new sale id and the product id. The tests pass distinct codes,
    /// since all their tables land in the shared database.
    /// </summary>
    internal static async Task<(Guid SaleId, Guid ProductId)> OrderAsync(HttpClient admin, string code, Guid? stationId = null)
    {
        var (productId, unitId) = await admin.CreateProductAsync("Köfte " + code, 150m);
        // A routing rule is written only when a station id is given. The approval test omits it
        // and never checks which station its ticket went to.
        if (stationId is { } s)
            await (await admin.PutAsJsonAsync($"/api/v1/kitchen/management/routing-rules/product/{productId}", new { stationId = s })).OkJson();
        var table = await (await admin.PostAsJsonAsync("/api/v1/tables/management", new { code, name = "Masa " + code, section = "Salon", capacity = 4 })).OkJson();
        var sale = await (await admin.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new
        {
            tableId = table.GetProperty("id").GetGuid(),
            newLines = new[] { new { productId, unitId, taxId = OperationsApi.TaxId, productName = "Köfte " + code, unitPrice = 150m, quantity = 2m } },
        })).OkJson();
        return (sale.GetProperty("saleId").GetGuid(), productId);
    }

    [Fact]
    public async Task A_product_routed_to_a_station_gets_its_kitchen_ticket_there()
    {
        var admin = await app.LoginAsync("till-kitchen-01");
        var station = await (await admin.PostAsJsonAsync("/api/v1/kitchen/management/stations", new { code = "GRILL", name = "Izgara", isDefault = false, isActive = true })).OkJson();
        var printerId = (await (await admin.PostAsJsonAsync("/api/v1/printing/printers", new { name = "Izgara Yazici", role = "Kitchen",
            transport = "Network", target = "127.0.0.1", port = 9, stationId = station.GetProperty("id").GetGuid() })).OkJson()).GetProperty("id").GetGuid();
        var (saleId, _) = await OrderAsync(admin, "K1", station.GetProperty("id").GetGuid());
        var tickets = await (await admin.GetAsync($"/api/v1/sales/{saleId}/kitchen-tickets")).OkJson();
        // Single also proves that the one routed line produced exactly one ticket, placed at GRILL
        // rather than at any default station.
        Assert.Equal("GRILL", tickets.EnumerateArray().Single().GetProperty("station").GetString());
        var stations = await (await admin.GetAsync("/api/v1/kitchen/stations")).OkJson();
        Assert.Contains(stations.EnumerateArray(), s => s.GetProperty("code").GetString() == "GRILL");

        // A voided line's slip goes to the same station printer as its ticket.
        var saleItem = (await (await admin.GetAsync($"/api/v1/sales/{saleId}/items")).OkJson())[0].GetProperty("id").GetGuid();
        // Voids one of the two units. The KitchenVoid job created for it carries the sale item id
        // as its correlation id, which is how the next query finds it.
        await (await admin.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/items/{saleItem}/void", new { quantity = 1m, reasonCode = "OTHER", reasonText = "Fazla", stockDisposition = "Restock" })).OkJson();
        var voidJob = (await (await admin.GetAsync("/api/v1/printing/jobs")).OkJson()).EnumerateArray()
            .Single(j => j.GetProperty("kind").GetString() == "KitchenVoid" && j.GetProperty("correlationId").GetGuid() == saleItem);
        // Both ids are compared as text. For a string element JsonElement.ToString returns the raw
        // value, which lines up with Guid.ToString only if the API writes the usual lowercase
        // hyphenated form.
        Assert.Equal(printerId.ToString(), voidJob.GetProperty("printerId").ToString());
    }

    [Fact]
    public async Task Waiter_voids_a_bill_only_with_a_manager_approval_token()
    {
        var admin = await app.LoginAsync("till-approve-01");
        var (saleId, _) = await OrderAsync(admin, "A1");
        var waiterId = (await (await admin.PostAsJsonAsync("/api/v1/users/management",
            new { fullName = "Garson Bir", username = "garson1", role = "Waiter", pin = "2580" })).OkJson()).GetProperty("id").GetGuid();
        var waiter = await app.LoginAsync("till-approve-01", pin: "2580", userId: waiterId);

        var denied = await waiter.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/void", new { reason = "Yanlış masa" });
        Assert.Equal(HttpStatusCode.Forbidden, denied.StatusCode);
        // A fresh client with no token is enough to list the users and find the Admin's id.
        var adminId = (await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/v1/auth/users")).EnumerateArray()
            .Single(u => u.GetProperty("role").GetString() == "Admin").GetProperty("id").GetGuid();
        // A wrong approver PIN is answered with 400 and yields no token. AdminPin is a different
        // value.
        Assert.Equal(HttpStatusCode.BadRequest, (await waiter.PostAsJsonAsync("/api/v1/approvals",
            new { approverUserId = adminId, pin = "0000", capability = "sale.void", saleId })).StatusCode);
        var approval = await (await waiter.PostAsJsonAsync("/api/v1/approvals",
            new { approverUserId = adminId, pin = PellenexApp.AdminPin, capability = "sale.void", saleId })).OkJson();
        var token = approval.GetProperty("approvalToken").GetString();
        await (await waiter.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/void", new { reason = "Yanlış masa", approvalToken = token })).OkJson();
        // The second void with the same token must fail. This assertion cannot tell a spent token
        // apart from a sale that is already voided.
        Assert.False((await waiter.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/void", new { reason = "Tekrar", approvalToken = token })).IsSuccessStatusCode);
        var tickets = await (await admin.GetAsync($"/api/v1/sales/{saleId}/kitchen-tickets")).OkJson();
        // Index 0 is the sale's single ticket from OrderAsync, now cancelled by the bill void.
        Assert.Equal("Cancelled", tickets[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task A_hub_client_hears_a_new_ticket_and_a_voided_line()
    {
        var admin = await app.LoginAsync("till-kds-04");
        // The listener connects before the sale exists, so the ticket's insert event is raised
        // only after it is listening.
        using var hub = await HubListener.ConnectAsync(app, admin);
        var (productId, unitId) = await admin.CreateProductAsync("Lahmacun", 90m);
        var table = await (await admin.PostAsJsonAsync("/api/v1/tables/management", new { code = "KDS4", name = "Masa KDS4", section = "Salon", capacity = 2 })).OkJson();
        var saleId = (await (await admin.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new
        {
            tableId = table.GetProperty("id").GetGuid(),
            newLines = new[] { new { productId, unitId, taxId = OperationsApi.TaxId, productName = "Lahmacun", unitPrice = 90m, quantity = 1m } },
        })).OkJson()).GetProperty("saleId").GetGuid();
        var ticket = await hub.WaitAsync(e => e.GetProperty("aggregateType").GetString() == "kitchen_tickets" && e.GetProperty("operation").GetString() == "insert");
        Assert.Contains(saleId.ToString(), ticket.GetProperty("payloadJson").GetString());

        var saleItem = (await (await admin.GetAsync($"/api/v1/sales/{saleId}/items")).OkJson())[0].GetProperty("id").GetGuid();
        await (await admin.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/items/{saleItem}/void", new { quantity = 1m, reasonCode = "OTHER", reasonText = "Fazla", stockDisposition = "Restock" })).OkJson();
        // The line had quantity 1, so this void covers all of it. The expected event is a
        // kitchen_ticket_items change whose payload text contains Voided.
        await hub.WaitAsync(e => e.GetProperty("aggregateType").GetString() == "kitchen_ticket_items" && e.GetProperty("payloadJson").GetString()!.Contains("Voided"));
    }
}
