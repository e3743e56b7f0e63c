/*
 * Drives the kitchen display through the HTTP API as an admin logged in on a till. One test walks
 * a ticket from the board through line and ticket status changes to delivery; the other has a
 * manager release a picked-up line back to the service queue. Both share one LicensedApp, and the
 * first reads the board with Single, so each test delivers its ticket before it ends. The rest
 * checks that hub broadcasts stay within a tenant: NoDefaultTenantApp blanks the default tenant,
 * and HubListener is a minimal SignalR client whose background read loop keeps every OnEnvelope
 * argument for WaitAsync to poll.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Pellenex.Tests.Api;

/// <summary>
/// The kitchen display (Kitchen module, which no trial grants): the board shows a new ticket, the kitchen prepares and
/// readies its lines, service delivers a ready line and then the whole ticket, which closes it.
/// </summary>
public class KitchenDisplayTests(LicensedApp app) : IClassFixture<LicensedApp>
{
    [Fact]
    public async Task A_sent_order_reaches_the_board_is_readied_and_delivered()
    {
        var admin = await app.LoginAsync("till-kds-01");
        var (productId, unitId) = await admin.CreateProductAsync("Adana", 200m);
        var table = await (await admin.PostAsJsonAsync("/api/v1/tables/management", new { code = "KDS1", name = "Masa KDS1", section = "Salon", capacity = 2 })).OkJson();
        // Sending two lines to a new table opens its sale, and the board read below finds one
        // ticket holding both lines, each still Pending.
        await (await admin.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new
        {
            tableId = table.GetProperty("id").GetGuid(),
            newLines = new[]
            {
                new { productId, unitId, taxId = OperationsApi.TaxId, productName = "Adana", unitPrice = 200m, quantity = 1m },
                new { productId, unitId, taxId = OperationsApi.TaxId, productName = "Adana", unitPrice = 200m, quantity = 2m },
            },
        })).OkJson();

        // includeItems=true is needed for the ticket to carry the items array read next.
        var board = await (await admin.GetAsync("/api/v1/kitchen/open-tickets?includeItems=true")).OkJson();
        // Single fails if any other ticket is still open, which is why the other test in this
        // class delivers its own ticket at the end.
        var ticket = board.GetProperty("tickets").EnumerateArray().Single();
        var items = ticket.GetProperty("items").EnumerateArray().ToList();
        Assert.All(items, i => Assert.Equal("Pending", i.GetProperty("status").GetString()));
        var ticketId = ticket.GetProperty("id").GetGuid();
        var itemId = items[0].GetProperty("id").GetGuid();

        // Only the first line is marked Ready here; advancing the ticket to Preparing afterwards
        // still answers with ticket status Open, as the assertion below requires.
        Assert.True((await admin.PatchAsJsonAsync($"/api/v1/kitchen/items/{itemId}/status", new { newStatus = "Ready" })).IsSuccessStatusCode);
        var preparing = await (await admin.PostAsJsonAsync($"/api/v1/kitchen/tickets/{ticketId}/advance", new { newStatus = "Preparing" })).OkJson();
        Assert.Equal("Open", preparing.GetProperty("status").GetString());
        // Pickup stamps pickedUpAtUtc; delivering that picked-up Ready line then turns it Served
        // with a deliveredAtUtc.
        var picked = await (await admin.PostAsync($"/api/v1/kitchen/items/{itemId}/pickup", null)).OkJson();
        Assert.NotEqual(JsonValueKind.Null, picked.GetProperty("pickedUpAtUtc").ValueKind);
        var delivered = await (await admin.PostAsync($"/api/v1/kitchen/items/{itemId}/deliver", null)).OkJson();
        Assert.Equal("Served", delivered.GetProperty("status").GetString());
        Assert.NotEqual(JsonValueKind.Null, delivered.GetProperty("deliveredAtUtc").ValueKind);

        // The kitchen readies the rest; the ready ticket is delivered whole and closes.
        var ready = await (await admin.PostAsJsonAsync($"/api/v1/kitchen/tickets/{ticketId}/advance", new { newStatus = "Ready" })).OkJson();
        Assert.Equal("Ready", ready.GetProperty("status").GetString());
        await (await admin.PostAsync($"/api/v1/kitchen/tickets/{ticketId}/deliver", null)).OkJson();
        // The sale id comes from the advance response, since the add-items answer was not kept in
        // this test.
        var done = await (await admin.GetAsync($"/api/v1/sales/{ready.GetProperty("saleId").GetGuid()}/kitchen-tickets")).OkJson();
        Assert.Equal("Delivered", done[0].GetProperty("status").GetString());
        // A ticket already Delivered must refuse a second deliver with a non-success status.
        Assert.False((await admin.PostAsync($"/api/v1/kitchen/tickets/{ticketId}/deliver", null)).IsSuccessStatusCode);
    }

    [Fact]
    public async Task A_manager_releases_a_picked_up_line_back_to_the_service_queue()
    {
        var admin = await app.LoginAsync("till-kds-02");
        // The Manager with PIN 3579 made here is the role and PIN the manager login below uses;
        // LoginAsync takes the first user listed with that role.
        await (await admin.PostAsJsonAsync("/api/v1/users/management",
            new { fullName = "Mutfak Müdürü", username = "kdsmudur", role = "Manager", pin = "3579", canEnterStock = false })).OkJson();
        var (productId, unitId) = await admin.CreateProductAsync("Beyti", 250m);
        var table = await (await admin.PostAsJsonAsync("/api/v1/tables/management", new { code = "KDS2", name = "Masa KDS2", section = "Salon", capacity = 2 })).OkJson();
        var sale = await (await admin.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new
        {
            tableId = table.GetProperty("id").GetGuid(),
            newLines = new[] { new { productId, unitId, taxId = OperationsApi.TaxId, productName = "Beyti", unitPrice = 250m, quantity = 1m } },
        })).OkJson();
        // Index 0 is taken because this sale sent exactly one line, so it has one kitchen ticket.
        var ticket = (await (await admin.GetAsync($"/api/v1/sales/{sale.GetProperty("saleId").GetGuid()}/kitchen-tickets")).OkJson())[0].GetProperty("id").GetGuid();
        // Advancing the ticket to Ready returns it with its items, whose first id is the line
        // picked up and later released.
        var item = (await (await admin.PostAsJsonAsync($"/api/v1/kitchen/tickets/{ticket}/advance", new { newStatus = "Ready" })).OkJson())
            .GetProperty("items")[0].GetProperty("id").GetGuid();
        await (await admin.PostAsync($"/api/v1/kitchen/items/{item}/pickup", null)).OkJson();

        var manager = await app.LoginAsync("till-kds-03", "Manager", "3579");
        var released = await (await manager.PostAsJsonAsync($"/api/v1/kitchen/items/{item}/release", new { reason = "Yanlış masaya alındı" })).OkJson();
        Assert.Equal("Ready", released.GetProperty("status").GetString());
        var row = (await (await admin.GetAsync("/api/v1/kitchen/service-queue")).OkJson()).EnumerateArray().Single(r => r.GetProperty("itemId").GetGuid() == item);
        // Comparing a tuple checks in one assert that the released row is Ready again and has no
        // pickedUpBy.
        Assert.Equal(("Ready", JsonValueKind.Null), (row.GetProperty("status").GetString(), row.GetProperty("pickedUpBy").ValueKind));
        await (await admin.PostAsync($"/api/v1/kitchen/items/{item}/deliver", null)).OkJson(); // closes the ticket, leaving the board to the other test
    }
}

/// <summary>Two tenants and no default tenant (Tenant:TenantId blank).</summary>
public class NoDefaultTenantApp : TwoTenantApp
{
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        // The base two-tenant settings are applied first, then the tenant id is blanked on top of
        // them.
        base.ConfigureWebHost(builder);
        builder.UseSetting("Tenant:TenantId", "");
    }
}

public class HubTenantIsolationTests(NoDefaultTenantApp app) : IClassFixture<NoDefaultTenantApp>
{
    [Fact]
    public async Task A_hub_connection_without_a_tenant_claim_does_not_hear_a_tenants_envelopes()
    {
        var kafe = await app.LoginAdminAsync("kafe");
        using var staff = await HubListener.ConnectAsync(app, kafe);
        var anonymous = app.CreateClient();
        // A Bearer header with no parameter makes ConnectAsync put an empty access_token in the
        // hub URL, so this connection carries no tenant claim.
        anonymous.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer"); // no token: access_token is empty
        using var stranger = await HubListener.ConnectAsync(app, anonymous);
        // The pause gives both connections time to finish connecting before the table is created,
        // so the staff listener cannot miss the envelope.
        await Task.Delay(500);

        await (await kafe.PostAsJsonAsync("/api/v1/tables/management", new { code = "ISO1", name = "Masa ISO1", section = "Salon", capacity = 2 })).OkJson();
        Func<JsonElement, bool> table = e => e.GetProperty("payloadJson").GetString()!.Contains("ISO1");
        await staff.WaitAsync(table);
        // WaitAsync gives up after about 5 seconds (100 polls, 50 ms apart) and throws
        // XunitException; hearing the table envelope would make this assert fail.
        await Assert.ThrowsAsync<Xunit.Sdk.XunitException>(() => stranger.WaitAsync(table));
    }
}

/// <summary>A bare SignalR JSON-protocol client over the test server's WebSocket, keeping each OnEnvelope it hears.</summary>
internal sealed class HubListener : IDisposable
{
    private readonly System.Net.WebSockets.WebSocket _ws;
    private readonly System.Collections.Concurrent.ConcurrentQueue<JsonElement> _heard = new();
    /// <summary>
    /// The read loop starts in the background and runs while the socket stays Open.
    /// </summary>
    private HubListener(System.Net.WebSockets.WebSocket ws) { _ws = ws; _ = ReadAsync(); }

    public static async Task<HubListener> ConnectAsync(PellenexApp app, HttpClient user)
    {
        var token = user.DefaultRequestHeaders.Authorization!.Parameter;
        var ws = await app.Server.CreateWebSocketClient().ConnectAsync(new Uri($"ws://localhost/hub?access_token={token}"), CancellationToken.None);
        // The SignalR handshake: JSON protocol version 1, ended by the record separator 0x1E that
        // ends every frame; the server's reply is an empty object, which ReadAsync parses and
        // skips because it has no target.
        await ws.SendAsync(System.Text.Encoding.UTF8.GetBytes("{\"protocol\":\"json\",\"version\":1}\u001e"), System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None);
        return new HubListener(ws);
    }

    private async Task ReadAsync()
    {
        // A frame can span several receives, so text piles up until a separator arrives.
        var buffer = new byte[1 << 16];
        var text = new System.Text.StringBuilder();
        while (_ws.State == System.Net.WebSockets.WebSocketState.Open)
        {
            var r = await _ws.ReceiveAsync(buffer, CancellationToken.None);
            text.Append(System.Text.Encoding.UTF8.GetString(buffer, 0, r.Count));
            var all = text.ToString();
            // Everything before the last separator is whole frames; the rest is kept for the next
            // receive. For "A␞B␞C", A and B are parsed and C waits.
            var cut = all.LastIndexOf('\u001e');
            if (cut < 0) continue;
            foreach (var frame in all[..cut].Split('\u001e', StringSplitOptions.RemoveEmptyEntries))
            {
                var m = JsonDocument.Parse(frame).RootElement;
                // Only invocations targeting OnEnvelope are kept, and Clone keeps the argument
                // usable after its JsonDocument goes away.
                if (m.TryGetProperty("target", out var t) && t.GetString() == "OnEnvelope") _heard.Enqueue(m.GetProperty("arguments")[0].Clone());
            }
            text.Clear().Append(all[(cut + 1)..]);
        }
    }

    public async Task<JsonElement> WaitAsync(Func<JsonElement, bool> match)
    {
        // Each poll rescans the whole queue, so an envelope heard before the call still matches.
        for (var i = 0; i < 100; i++, await Task.Delay(50))
            foreach (var e in _heard) if (match(e)) return e;
        throw new Xunit.Sdk.XunitException("No matching envelope; heard: " + string.Join(" | ", _heard.Select(e => e.GetProperty("aggregateType").GetString() + "/" + e.GetProperty("operation").GetString())));
    }

    public void Dispose() => _ws.Dispose();
}
