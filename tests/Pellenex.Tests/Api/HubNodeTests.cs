/*
 * Integration tests that run the program as a sync hub and, in one test, a second in-process host
 * as a branch whose sync HTTP traffic goes straight into the hub's test server. BranchSyncTests
 * lets the branch's background workers carry changes both ways and waits for them with polling
 * loops that give up after 60 seconds. HubNodeTests calls the machine sync API directly with
 * X-Branch-Id and X-Branch-Key headers. The hub's admin API issues that key before any branch-side
 * call. HubBranchApp and ShortOutboxHubApp vary the hub's settings to check the HQ day figures and
 * that purging keeps feed rows a branch has not yet read.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Pellenex.Application.Abstractions.Sync;
using Xunit;
using static Pellenex.Tests.Api.CatalogTests;

namespace Pellenex.Tests.Api;

/// <summary>The program as the HQ (hub) node of a multi-branch setup, under the real Restoran trial.</summary>
public class HubApp : PellenexApp
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("Sync:AllowUnsafeMultiBranch", "true");
        builder.UseSetting("Sync:Role", "Hub");
        // Thirty minutes here is what hq_node_lists_its_branches reads back as
        // thresholds.delayedAfterMinutes.
        builder.UseSetting("Sync:Hq:DelayedAfter", "00:30:00");
    }
}

/// <summary>A branch node whose sync client reaches the center's test server at the README's base URL.</summary>
public class BranchApp(HubApp center, string branchId, string key) : PellenexApp
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("Sync:AllowUnsafeMultiBranch", "true");
        builder.UseSetting("Sync:Role", "Branch");
        builder.UseSetting("Sync:BranchId", branchId);
        builder.UseSetting("Sync:BranchKey", key);
        // Requests made through the ISyncClient named client never reach this port, because the
        // handler set below passes them to the center's in-memory test server.
        builder.UseSetting("Sync:ServerBaseUrl", "http://127.0.0.1:5385/api/v1/");
        // One-second push, pull and status intervals let the branch's workers run many rounds
        // within each 60-second polling deadline of BranchSyncTests.
        builder.UseSetting("Sync:PushInterval", "00:00:01");
        builder.UseSetting("Sync:PullInterval", "00:00:01");
        builder.UseSetting("Sync:StatusInterval", "00:00:01");
    }

    protected override void ConfigureServices(IServiceCollection services)
    {
        base.ConfigureServices(services);
        // Replaces the primary handler of the client registered under ISyncClient's name with one
        // from the center's TestServer, so the branch's sync calls reach the hub fixture in
        // process, with no socket involved.
        services.AddHttpClient(nameof(ISyncClient)).ConfigurePrimaryHttpMessageHandler(() => center.Server.CreateHandler());
    }
}

/// <summary>Through the workers: a center product reaches the branch, which overrides it; a branch sale reaches the center.</summary>
public class BranchSyncTests(HubApp center) : IClassFixture<HubApp>
{
    /// <summary>
    /// xUnit builds one fixture per test class, so other classes in this file can reuse this branch
    /// id without sharing this hub's credentials.
    /// </summary>
    private const string Branch = "00000000-0000-0000-0000-000000000401";

    /// <summary>
    /// Repeats the GET every 250 ms until it succeeds with a body that is neither empty nor the
    /// literal null, or until 60 seconds pass. The first request goes out at once, because the
    /// delay is the loop's step and not its start.
    /// </summary>
    private static async Task<JsonElement> PollAsync(HttpClient c, string url)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(250))
        {
            var r = await c.GetAsync(url);
            var found = r.IsSuccessStatusCode && await r.Content.ReadAsStringAsync() is not ("" or "null");
            // The last response is handed to Ok whether it was found or the deadline passed, so a
            // request still failing at the deadline reaches Ok unchanged.
            if (found || DateTime.UtcNow > deadline) return await Ok(r);
        }
    }

    [Fact]
    public async Task center_product_reaches_the_branch_and_a_branch_sale_reaches_the_center()
    {
        // EnsureTrialAsync starts the trial only while the license is invalid, so calling it on a
        // reused fixture does nothing.
        await center.EnsureTrialAsync("Restoran");
        var hq = await center.LoginAdminAsync();
        // The branch host is built with this key, so it has to be issued before BranchApp is
        // constructed.
        var key = (await Ok(await hq.PostAsync($"/api/v1/sync/branch-credentials/{Branch}", null))).GetProperty("key").GetString()!;
        var productId = await CreateProductAsync(hq, "Lahmacun", 90m, "8690000000714");
        // The published menu version is kept so it can be compared with the version the branch
        // reports back at the end.
        var hqMenu = (await Ok(await hq.PostAsJsonAsync("/api/v1/catalog/menu-publications", new { note = "Merkez" }))).GetProperty("version").GetInt32();

        // Created at the center with on-account allowed; the branch later takes a payment from
        // this customer once it has been pulled.
        var customer = (await Ok(await hq.PostAsJsonAsync("/api/v1/customers", new { name = "Veresiye Veli", phone = "05321112299", creditLimit = 500m, onAccountAllowed = true }))).GetProperty("id").GetGuid();
        var branch = new BranchApp(center, Branch, key);
        // The branch is not an xUnit fixture, so the test starts its host here and stops it in the
        // finally block, even after a failed assertion.
        await ((IAsyncLifetime)branch).InitializeAsync();
        try
        {
            await BakkalTrialAsync(branch);
            // The center's users arrive with the baseline, so the branch has two Admins with the test PIN.
            var till = await branch.LoginAsync("till-branch");
            await Ok(await till.PostAsJsonAsync("/api/v1/cash-sessions/open", new { terminalCode = "", openingCash = 100m }));
            // Waits for the pull worker to bring the center's product to the branch; until then
            // the detail request fails or answers null.
            var product = await PollAsync(till, $"/api/v1/catalog/products/{productId}/detail");
            // Still the center's price, because no branch override exists yet.
            Assert.Equal(90m, product.GetProperty("price").GetDecimal());
            // This sale happens before the overrides, so the center later sees it at 90.
            var sale = await Ok(await till.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new
            {
                lines = new[] { SellingRetailTests.Line(product, 1) },
                payments = new[] { new { method = "Cash", amount = 90m, changeGiven = 0m, terminalRef = "" } },
                requestId = Guid.NewGuid(),
            }));

            // Price and availability are changed through the branch-menu API; the local view below
            // reports them as a closure plus exactly one override at 80.
            Assert.Equal(HttpStatusCode.NoContent, (await till.PutAsJsonAsync($"/api/v1/branch-menu/products/{productId}/price", new { price = 80m })).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await till.PutAsJsonAsync($"/api/v1/branch-menu/products/{productId}/availability", new { closed = true })).StatusCode);
            var local = await Ok(await till.GetAsync($"/api/v1/branch-menu/products/{productId}"));
            Assert.True(local.GetProperty("isClosed").GetBoolean());
            Assert.Equal(80m, Assert.Single(local.GetProperty("priceOverrides").EnumerateArray()).GetProperty("price").GetDecimal());
            // The till's product list leaves the closed product out, and a sale of it is refused by name.
            Assert.DoesNotContain(productId.ToString(), (await Ok(await till.GetAsync("/api/v1/catalog/products"))).ToString());
            // This is the same request as the first sale, still offering 90; the refusal message
            // names the closure, not the price.
            var refused = await till.PostAsJsonAsync("/api/v1/sales/bakkal/checkout", new
            {
                lines = new[] { SellingRetailTests.Line(product, 1) },
                payments = new[] { new { method = "Cash", amount = 90m, changeGiven = 0m, terminalRef = "" } },
                requestId = Guid.NewGuid(),
            });
            // The message quotes the product's name, so renaming the product changes this expected
            // text.
            Assert.Equal("'Lahmacun' bu şubede satışa kapalı.", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("detail").GetString());

            // A payment the branch collects from a center customer shows in the center's consolidated balance.
            await PollAsync(till, $"/api/v1/customers/{customer}");
            // A 30 payment from a customer with no debt shows at HQ as a balance of -30 for this
            // branch.
            await Ok(await till.PostAsJsonAsync($"/api/v1/customers/{customer}/payments", new { amount = 30m, note = "Tahsilat", requestId = Guid.NewGuid() }));
            // Waits until the center's total is nonzero, which means the pushed payment has been
            // counted. At the deadline the loop just ends and leaves the assertions below to fail.
            for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline; await Task.Delay(250))
                if ((await Ok(await hq.GetAsync("/api/v1/sync/consolidated-balances"))).GetProperty("totalBalance").GetDecimal() != 0) break;
            // Exactly one customer row is expected, and inside it exactly one branch contribution.
            var balance = Assert.Single((await Ok(await hq.GetAsync("/api/v1/sync/consolidated-balances"))).GetProperty("rows").EnumerateArray());
            var atBranch = Assert.Single(balance.GetProperty("branches").EnumerateArray());
            Assert.Equal((Branch, -30m), (atBranch.GetProperty("branchId").GetString(), atBranch.GetProperty("balance").GetDecimal()));
            // The branch's sale is looked up at the center by its id; its grand total is the 90
            // charged before the override.
            var atCenter = await PollAsync(hq, $"/api/v1/sales/{sale.GetProperty("saleId").GetGuid()}");
            Assert.Equal(90m, atCenter.GetProperty("grandTotal").GetDecimal());

            // The branch's day summary reaches the center, which reconciles the day and lists that run.
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // Publishes today's summary again so it includes the sale; here today is the UTC date.
            await Ok(await till.PostAsync($"/api/v1/sync/summary/publish?from={today}&to={today}", null));
            JsonElement report;
            for (var deadline = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(500))
            {
                report = await Ok(await hq.GetAsync($"/api/v1/sync/reconcile?branchId={Branch}&from={today}&to={today}"));
                // The branch's start-up publish (before the sale) may arrive first; the later one counts the sale.
                var salesDiffer = report.GetProperty("differences").EnumerateArray().Any(d => d.GetProperty("key").GetString()!.StartsWith("sales:"));
                // Stops once no day lacks a summary and no difference key starts with "sales:", or
                // after 60 seconds; report then holds the last attempt for the assertions.
                if ((report.GetProperty("missingSummaryDays").GetArrayLength() == 0 && !salesDiffer) || DateTime.UtcNow > deadline) break;
            }
            Assert.Empty(report.GetProperty("missingSummaryDays").EnumerateArray());
            Assert.DoesNotContain(report.GetProperty("differences").EnumerateArray(), d => d.GetProperty("key").GetString()!.StartsWith("sales:"));
            // The reconcile requests above are recorded, so the branch detail's lastReconcile
            // starts on today.
            var listed = await Ok(await hq.GetAsync($"/api/v1/hq/branches/{Branch}"));
            Assert.Equal(today, listed.GetProperty("lastReconcile").GetProperty("from").GetString());
            Assert.Contains(Branch, (await Ok(await hq.GetAsync("/api/v1/hq/branches"))).ToString());
            // The branch's status report reaches HQ: it runs the HQ menu version and was seen just now.
            for (var deadline = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(500))
            {
                listed = await Ok(await hq.GetAsync($"/api/v1/hq/branches/{Branch}"));
                // branchMenuVersion is not a number until the branch's status report has arrived.
                if (listed.GetProperty("branchMenuVersion").ValueKind == JsonValueKind.Number || DateTime.UtcNow > deadline) break;
            }
            // The reported version and the in-sync flag both show that the branch runs the menu
            // published at the start.
            Assert.Equal(hqMenu, listed.GetProperty("branchMenuVersion").GetInt32());
            Assert.True(listed.GetProperty("menuInSync").GetBoolean());
            Assert.Equal("Güncel", listed.GetProperty("freshnessLabel").GetString());
            Assert.NotEqual(JsonValueKind.Null, listed.GetProperty("lastPullAtUtc").ValueKind);
            // The hub rejected none of the changes this branch pushed.
            Assert.Equal(0, listed.GetProperty("outboxRejected").GetInt32());
        }
        finally
        {
            await ((IAsyncLifetime)branch).DisposeAsync();
        }
    }
}

/// <summary>On an HQ node: node and branch overview, a branch key, and the machine sync API with that key.</summary>
public class HubNodeTests(HubApp app) : IClassFixture<HubApp>
{
    private const string Branch = "00000000-0000-0000-0000-000000000401";

    /// <summary>
    /// Each test calls this, and the trial check inside makes repeated calls harmless.
    /// </summary>
    private async Task<HttpClient> AdminAsync()
    {
        await app.EnsureTrialAsync("Restoran");
        return await app.LoginAdminAsync();
    }

    [Fact]
    public async Task hq_node_lists_its_branches()
    {
        var c = await AdminAsync();
        var node = await Ok(await c.GetAsync("/api/v1/sync/node"));
        // The node description only has to mention the Hub role somewhere in its JSON.
        Assert.Contains("Hub", node.ToString());
        var branches = await Ok(await c.GetAsync("/api/v1/hq/branches"));
        Assert.Equal(System.Text.Json.JsonValueKind.Array, branches.GetProperty("branches").ValueKind);
        // HubApp sets no offline threshold, so any positive value passes; the delayed threshold
        // must be the configured 30 minutes.
        Assert.True(branches.GetProperty("thresholds").GetProperty("offlineAfterMinutes").GetInt32() > 0);
        Assert.Equal(30, branches.GetProperty("thresholds").GetProperty("delayedAfterMinutes").GetInt32());
    }

    [Fact]
    public async Task issued_branch_key_pushes_and_pulls_and_a_revoked_key_is_refused()
    {
        var c = await AdminAsync();
        var issued = await Ok(await c.PostAsync($"/api/v1/sync/branch-credentials/{Branch}", null));
        var key = issued.GetProperty("key").GetString()!;
        Assert.Contains((await Ok(await c.GetAsync("/api/v1/sync/branch-credentials"))).EnumerateArray(), k => k.ToString().Contains(Branch));

        // A plain client with no bearer token, because the machine sync API is reached with the
        // branch id and key headers.
        var branch = app.CreateClient();
        branch.DefaultRequestHeaders.Add("X-Branch-Id", Branch);
        branch.DefaultRequestHeaders.Add("X-Branch-Key", key);
        // One envelope with an empty JSON payload is enough for the push to report one received.
        var push = await Ok(await branch.PostAsJsonAsync("/api/v1/sync/push", new[]
        {
            new { messageId = Guid.NewGuid(), aggregateType = "sales", aggregateId = Guid.NewGuid(), operation = "insert", payloadJson = "{}", occurredAtUtc = DateTime.UtcNow, rowVersion = 1 },
        }));
        Assert.Equal(1, push.GetProperty("received").GetInt32());
        // feed=1 answers an object with an envelopes array, unlike the bare array of the legacy
        // pull used below.
        var feed = await Ok(await branch.GetAsync("/api/v1/sync/pull?feed=1"));
        Assert.Equal(System.Text.Json.JsonValueKind.Array, feed.GetProperty("envelopes").ValueKind);

        // The legacy delta pull re-reads a 1000-version window, yet a full page still moves past the cursor.
        await CreateProductAsync(c, "Delta Bir", 10m, "8690000000731");
        // The two new products give the legacy pull at least two row versions after zero.
        await CreateProductAsync(c, "Delta İki", 10m, "8690000000732");
        var first = (await Ok(await branch.GetAsync("/api/v1/sync/pull?since=0&batch=1")))[0].GetProperty("rowVersion").GetInt64();
        // With batch=1, passing the first page's rowVersion as since must return a higher
        // rowVersion; a cursor that did not move would return the same row again.
        var next = (await Ok(await branch.GetAsync($"/api/v1/sync/pull?since={first}&batch=1")))[0].GetProperty("rowVersion").GetInt64();
        Assert.True(next > first, $"{next} <= {first}");

        // Rotating: a new key is issued, the old one is refused at once and the new one pulls.
        var rotated = (await Ok(await c.PostAsync($"/api/v1/sync/branch-credentials/{Branch}", null))).GetProperty("key").GetString()!;
        Assert.Equal(HttpStatusCode.Unauthorized, (await branch.GetAsync("/api/v1/sync/pull?feed=1")).StatusCode);
        // The old value is removed first, because Add would append a second X-Branch-Key value
        // instead of replacing it.
        branch.DefaultRequestHeaders.Remove("X-Branch-Key");
        branch.DefaultRequestHeaders.Add("X-Branch-Key", rotated);
        await Ok(await branch.GetAsync("/api/v1/sync/pull?feed=1"));

        // Revoking answers 204, and after that the current key is refused as well.
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/v1/sync/branch-credentials/{Branch}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await branch.GetAsync("/api/v1/sync/pull?feed=1")).StatusCode);
        // After the issue, the rotation and the revocation, the list still holds exactly one row
        // for this branch, showing the rotated key's first 10 characters and a revocation time.
        var listed = Assert.Single((await Ok(await c.GetAsync("/api/v1/sync/branch-credentials"))).EnumerateArray(), k => k.GetProperty("branchId").GetGuid() == Guid.Parse(Branch));
        Assert.Equal(rotated[..10], listed.GetProperty("keyPrefix").GetString());
        Assert.NotEqual(System.Text.Json.JsonValueKind.Null, listed.GetProperty("revokedAtUtc").ValueKind);
        // A second revoke finds no active key and reports this in the body's error property.
        Assert.Equal("Şubenin aktif sync anahtarı yok.", (await (await c.DeleteAsync($"/api/v1/sync/branch-credentials/{Branch}")).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }
}

/// <summary>A hub that names its own branch as Sync:BranchId, so it publishes that branch's day summary to its own HQ list.</summary>
public class HubBranchApp : LicensedApp
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("Sync:AllowUnsafeMultiBranch", "true");
        builder.UseSetting("Sync:Role", "Hub");
        builder.UseSetting("Sync:BranchId", "00000000-0000-0000-0000-000000000401");
    }
}

/// <summary>The HQ list's today figures come from the branch's daily summary.</summary>
public class HqSummaryTests(HubBranchApp app) : IClassFixture<HubBranchApp>
{
    [Fact]
    public async Task today_sales_leave_out_a_voided_bill()
    {
        var c = await app.LoginAsync("till-hq-01");
        // Only the sale id is needed, for the void call; the other returned value is ignored.
        var (saleId, _) = await OperationsKitchenTests.OrderAsync(c, "V1");
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/void", new { reason = "Yanlış masa" }));
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // The summary is published after the void, so today's figures are computed without the
        // voided bill.
        await Ok(await c.PostAsync($"/api/v1/sync/summary/publish?from={today}&to={today}", null));
        // A key is issued for the hub's own branch id before the list is read, and the list must
        // then hold exactly this one branch.
        await Ok(await c.PostAsync("/api/v1/sync/branch-credentials/00000000-0000-0000-0000-000000000401", null));
        var branch = Assert.Single((await Ok(await c.GetAsync("/api/v1/hq/branches"))).GetProperty("branches").EnumerateArray());
        // This class's fixture has no sale other than the voided one, so today's count is zero.
        Assert.Equal(0, branch.GetProperty("today").GetProperty("salesCount").GetInt32());
    }
}

/// <summary>A hub whose outbox rows are past retention after one second.</summary>
public class ShortOutboxHubApp : HubApp
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // Rows older than one second are past retention and the purger runs every second, so the
        // six-second wait in the test spans several purge rounds.
        builder.UseSetting("Sync:OutboxRetention", "00:00:01");
        builder.UseSetting("Sync:OutboxPurgeInterval", "00:00:01");
    }
}

/// <summary>The hub's outbox is the branches' download feed, so its age does not drop a change a branch has not read.</summary>
public class HubFeedRetentionTests(ShortOutboxHubApp center) : IClassFixture<ShortOutboxHubApp>
{
    [Fact]
    public async Task a_branch_pulling_after_the_retention_still_reads_the_center_product()
    {
        await center.EnsureTrialAsync("Restoran");
        var hq = await center.LoginAdminAsync();
        const string branch = "00000000-0000-0000-0000-000000000401";
        var key = (await Ok(await hq.PostAsync($"/api/v1/sync/branch-credentials/{branch}", null))).GetProperty("key").GetString()!;
        var pull = center.CreateClient();
        pull.DefaultRequestHeaders.Add("X-Branch-Id", branch);
        pull.DefaultRequestHeaders.Add("X-Branch-Key", key);
        // Read before the product is created, so its nextXactId and nextId cursor lies before the
        // product's change.
        var head = await Ok(await pull.GetAsync("/api/v1/sync/pull?feed=1&since=0"));
        var productId = await CreateProductAsync(hq, "Lahmacun", 90m, "8690000000721");
        // Six retention periods pass; the change must survive them because no branch has read past
        // it.
        await Task.Delay(6000);
        var page = await Ok(await pull.GetAsync($"/api/v1/sync/pull?feed=1&since=0&afterXact={head.GetProperty("nextXactId")}&afterId={head.GetProperty("nextId")}"));
        Assert.Contains(page.GetProperty("envelopes").EnumerateArray(), e => e.GetProperty("aggregateId").GetGuid() == productId);
    }
}
