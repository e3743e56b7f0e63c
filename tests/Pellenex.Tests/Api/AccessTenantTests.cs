using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Npgsql;
using Xunit;

namespace Pellenex.Tests.Api;

/// <summary>The program as a SaaS control plane: the test database holds the tenant registry, tenants are migrated when provisioned.</summary>
public class TenantControlApp : PellenexApp
{
    public const string PlatformKey = "test-platform-key-0123456789abcdefghij";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("TenantControl:ConnectionString", ConnectionString);
        builder.UseSetting("TenantControl:PlatformKey", PlatformKey);
        builder.UseSetting("Persistence:RunMigrationsOnStartup", "false");
    }
}

/// <summary>Job 10: provisioning a tenant creates, migrates and seeds its database and registers it.</summary>
public class AccessTenantTests(TenantControlApp app) : IClassFixture<TenantControlApp>
{
    [Fact]
    public async Task Platform_provisions_a_tenant_database_once_and_refuses_a_wrong_key()
    {
        var code = "t" + Guid.NewGuid().ToString("N")[..12];
        var client = app.CreateClient();
        var body = new { tenantId = Guid.NewGuid(), code, name = "Deneme Kafe" };
        var wrong = await Send(client, "yanlis-anahtar", body);
        Assert.True(wrong.StatusCode == HttpStatusCode.Unauthorized, await wrong.Content.ReadAsStringAsync());
        try
        {
            var r = await Send(client, TenantControlApp.PlatformKey, body);
            var json = await r.Content.ReadFromJsonAsync<JsonElement>();
            Assert.True(r.IsSuccessStatusCode, json.ToString());
            Assert.True(json.GetProperty("migrationsApplied").GetInt32() > 0);
            Assert.Equal(HttpStatusCode.Conflict, (await Send(client, TenantControlApp.PlatformKey, body)).StatusCode);

            // The new tenant has its first-run rows: its Admin signs in by PIN through X-Tenant.
            var tenant = app.CreateClient();
            tenant.DefaultRequestHeaders.Add("X-Tenant", code);
            var admin = Assert.Single((await tenant.GetFromJsonAsync<JsonElement>("/api/v1/auth/users")).EnumerateArray());
            var login = await tenant.PostAsJsonAsync($"/api/v1/auth/users/{admin.GetProperty("id").GetGuid()}/pin-verify", new { pin = PellenexApp.AdminPin });
            Assert.True(login.IsSuccessStatusCode, await login.Content.ReadAsStringAsync());
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var conn = new NpgsqlConnection("Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres");
            await conn.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS pellenex_{code} WITH (FORCE)", conn).ExecuteNonQueryAsync();
        }
    }

    private static Task<HttpResponseMessage> Send(HttpClient client, string key, object body)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/v1/admin/tenants/provision") { Content = JsonContent.Create(body) };
        req.Headers.Add("X-Platform-Key", key);
        return client.SendAsync(req);
    }
}
