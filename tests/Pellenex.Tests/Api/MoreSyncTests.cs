using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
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
    }
}

/// <summary>Jobs 71, 72, 73 on an HQ node: node and branch overview, a branch key, and the machine sync API with that key.</summary>
public class MoreSyncTests(HubApp app) : IClassFixture<HubApp>
{
    private const string Branch = "00000000-0000-0000-0000-000000000401";

    private async Task<HttpClient> AdminAsync()
    {
        await app.EnsureTrialAsync("Restoran");
        return await app.LoginAdminAsync();
    }

    [Fact]
    public async Task Job71_hq_node_lists_its_branches()
    {
        var c = await AdminAsync();
        var node = await Ok(await c.GetAsync("/api/v1/sync/node"));
        Assert.Contains("Hub", node.ToString());
        var branches = await Ok(await c.GetAsync("/api/v1/hq/branches"));
        Assert.Equal(System.Text.Json.JsonValueKind.Array, branches.GetProperty("branches").ValueKind);
        Assert.True(branches.GetProperty("thresholds").GetProperty("offlineAfterMinutes").GetInt32() > 0);
    }

    [Fact]
    public async Task Job72_73_issued_branch_key_pushes_and_pulls_and_a_revoked_key_is_refused()
    {
        var c = await AdminAsync();
        var issued = await Ok(await c.PostAsync($"/api/v1/sync/branch-credentials/{Branch}", null));
        var key = issued.GetProperty("key").GetString()!;
        Assert.Contains((await Ok(await c.GetAsync("/api/v1/sync/branch-credentials"))).EnumerateArray(), k => k.ToString().Contains(Branch));

        var branch = app.CreateClient();
        branch.DefaultRequestHeaders.Add("X-Branch-Id", Branch);
        branch.DefaultRequestHeaders.Add("X-Branch-Key", key);
        var push = await Ok(await branch.PostAsJsonAsync("/api/v1/sync/push", new[]
        {
            new { messageId = Guid.NewGuid(), aggregateType = "sales", aggregateId = Guid.NewGuid(), operation = "insert", payloadJson = "{}", occurredAtUtc = DateTime.UtcNow, rowVersion = 1 },
        }));
        Assert.Equal(1, push.GetProperty("received").GetInt32());
        var feed = await Ok(await branch.GetAsync("/api/v1/sync/pull?feed=1"));
        Assert.Equal(System.Text.Json.JsonValueKind.Array, feed.GetProperty("envelopes").ValueKind);

        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/v1/sync/branch-credentials/{Branch}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await branch.GetAsync("/api/v1/sync/pull?feed=1")).StatusCode);
    }
}
