/*
 * These helpers and two test classes cover integration settings and connection tests. They run
 * against the in-process app and a stub server that holds the platforms' data. The helpers save
 * settings through the real HTTP routes, log in, start trials, and run service code in a tenant
 * scope with the admin and default branch set. One class uses a licensed app, where the Trendyol,
 * Mikro and Yemeksepeti tests pass. The other uses a Restoran trial, under which the TSM test
 * passes but the Trendyol and Mikro routes answer 403.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Integrations.Yemeksepeti.Settings;
using Pellenex.Tests.Api;
using Xunit;

namespace Pellenex.Tests.Integrations;

/// <summary>Shared steps of the integration tests: settings saved through the program, services run as its workers run them.</summary>
internal static class Integration
{
    /// <summary>
    /// The branch every worker round and scoped service acts on; the Mikro export test also passes
    /// it straight to the export service.
    /// </summary>
    public static readonly Guid Branch = Guid.Parse("00000000-0000-0000-0000-000000000401");

    /// <summary>
    /// Awaits the call and fails with the status code and body when it is not a success. It returns
    /// the parsed root, or a default JsonElement for an empty body. Clone gives an element that
    /// does not depend on the JsonDocument it came from.
    /// </summary>
    public static async Task<JsonElement> OkJsonAsync(this Task<HttpResponseMessage> call)
    {
        var r = await call;
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// Enables the integration in prod with fixed credentials. The supplierId picks the supplier on
    /// the shared stub, so tests that pass different ids keep their packages apart.
    /// </summary>
    public static Task<JsonElement> SaveTrendyolAsync(HttpClient admin, string supplierId) =>
        admin.PutAsJsonAsync("/api/v1/integrations/trendyol/settings", new
        {
            enabled = true, environment = "prod", supplierId, apiKey = "anahtar", apiSecret = "sir", executorEmail = "kasa@ornek.com",
        }).OkJsonAsync();

    /// <summary>
    /// Points Mikro at the stub's /mikro path with fixed login values and maps tax code 4 to 20%.
    /// Passing send turns on sale and refund export, with a start time an hour back so sales just
    /// made still count, and a retail account code. With send off those stay null or empty.
    /// </summary>
    public static Task<JsonElement> SaveMikroAsync(HttpClient admin, string sifre = "parola", bool send = false) =>
        admin.PutAsJsonAsync("/api/v1/integrations/mikro/settings", new
        {
            enabled = true, baseUrl = StubServer.Url + "/mikro", apiKey = "anahtar", firmaKodu = "01", calismaYili = 2025,
            kullaniciKodu = "SRV", sifre, timeoutSn = 15, depoNo = 1, fiyatListeNo = 1, fiyatKdvDahil = true,
            vergiEslesme = new Dictionary<string, decimal> { ["4"] = 0.20m }, pellenexPriceListId = (Guid?)null, miktarEsitle = false,
            cekmeAraligiDk = 0, stokSql = "", miktarSql = "", satisGonder = send, iadeGonder = send, satisBaslangicUtc = send ? DateTime.UtcNow.AddHours(-1) : (DateTime?)null,
            perakendeCariKodu = send ? "120.PER" : "", evrakSeri = "", evrakKodlari = new Dictionary<string, int>(),
        }).OkJsonAsync();

    /// <summary>Runs <paramref name="work"/> in a scope of the tenant with the Admin on the default branch, as a worker's round does.</summary>
    public static async Task<T> InScopeAsync<T>(PellenexApp app, Func<IServiceProvider, Task<T>> work)
    {
        // Expects exactly one registered tenant; Single throws otherwise.
        var code = app.Services.GetRequiredService<ITenantRegistry>().All.Single().Code;
        // The tenant scope is declared first, so it is disposed after the service scope and covers
        // all of its work.
        using var tenant = app.Services.GetRequiredService<IBackgroundTenantScope>().Begin(code);
        await using var scope = app.Services.CreateAsyncScope();
        // Lists users through a client with no token. The single user is the admin, whose id then
        // goes on the session.
        var users = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/v1/auth/users");
        var session = scope.ServiceProvider.GetRequiredService<IPosSession>();
        session.SetUser(users.EnumerateArray().Single().GetProperty("id").GetGuid(), "Yönetici");
        // From here every service resolved in the scope acts as the admin on Branch.
        session.SetBranch(Branch);
        return await work(scope.ServiceProvider);
    }

    public static async Task<JsonElement> SaveAndTestYemeksepetiAsync(HttpClient admin, string key)
    {
        // Saves a relay URL on the stub together with the given store key, then returns the JSON
        // of the connection test.
        await admin.PutAsJsonAsync("/api/v1/integrations/yemeksepeti/settings",
            new { enabled = true, relayUrl = StubServer.Url + "/yemeksepeti", relayKey = key }).OkJsonAsync();
        return await admin.PostAsync("/api/v1/integrations/yemeksepeti/test", null).OkJsonAsync();
    }

    /// <summary>Starts the trial once per app.</summary>
    public static async Task EnsureTrialAsync(PellenexApp app, string module)
    {
        var client = app.CreateClient();
        // A trial can start only once per app, so later calls skip it when the license already
        // reports a trial.
        if (!(await client.GetFromJsonAsync<JsonElement>("/api/v1/license")).GetProperty("isTrial").GetBoolean())
            await app.StartTrialAsync(client, module);
    }

    /// <summary>PIN login of the Admin from a named device, so the token carries a terminal.</summary>
    public static async Task<HttpClient> LoginAdminOnDeviceAsync(PellenexApp app, string deviceId)
    {
        var client = app.CreateClient();
        var users = await client.GetFromJsonAsync<JsonElement>("/api/v1/auth/users");
        var id = users.EnumerateArray().Single().GetProperty("id").GetGuid();
        // Expects a single user. The token from the PIN check becomes the client's default Bearer
        // header, so every later request carries it.
        var body = await client.PostAsJsonAsync($"/api/v1/auth/users/{id}/pin-verify", new { pin = PellenexApp.AdminPin, deviceId }).OkJsonAsync();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", body.GetProperty("token").GetString());
        return client;
    }
}

/// <summary>Issue 10: each integration's connection test passes against its stand-in (modules no trial grants).</summary>
[Collection(StubCollection.Name)]
public class IntegrationConnectionTests(StubbedLicensedApp app, StubServer stubs) : IClassFixture<StubbedLicensedApp>
{
    [Fact]
    public async Task Trendyol_settings_saved_then_connection_test_passes()
    {
        var admin = await app.LoginAdminAsync();
        var saved = await Integration.SaveTrendyolAsync(admin, "baglanti1");
        // hasCredentials turns true once the key and secret are stored.
        Assert.True(saved.GetProperty("hasCredentials").GetBoolean());
        var test = await admin.PostAsync("/api/v1/integrations/trendyol/test", null).OkJsonAsync();
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
    }

    [Fact]
    public async Task Mikro_settings_saved_then_connection_test_reads_stock_cards()
    {
        var admin = await app.LoginAdminAsync();
        // Seeds one stock card in the stub's STOKLAR table for the connection test to read.
        await stubs.Http.PostAsJsonAsync("/test/mikro/tables/STOKLAR", new[] { new { sto_kod = "BAGLANTI-1", sto_isim = "Çay" } });
        // The saved settings come back with the password masked.
        Assert.Equal("***", (await Integration.SaveMikroAsync(admin)).GetProperty("sifre").GetString());
        var test = await admin.PostAsync("/api/v1/integrations/mikro/test", null).OkJsonAsync();
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
    }

    [Fact]
    public async Task Yemeksepeti_connection_test_passes_against_the_relay()
    {
        var r = await Integration.SaveAndTestYemeksepetiAsync(await app.LoginAdminAsync(), "magaza-anahtari");
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
    }
}

/// <summary>The real trial: TSM's connection test (no module gate), and the integration routes refused without their module.</summary>
[Collection(StubCollection.Name)]
public class IntegrationTrialTests(StubbedApp app, StubServer stubs) : IClassFixture<StubbedApp>
{
    [Fact]
    public async Task Tsm_settings_saved_on_a_terminal_then_connection_test_finds_the_match()
    {
        // Starts the Restoran trial unless this app already has one; the TSM routes work under it.
        await Integration.EnsureTrialAsync(app, "Restoran");
        // Registers a match on the stub whose csn list holds the serial saved below, so the test
        // can find that match.
        await stubs.Http.PostAsJsonAsync("/test/tsm/matches", new { id = "m-baglanti", name = "Şube 1", taxPayerTitle = "X", taxPayerNo = "1", csn = new[] { "AB123456" } });
        var admin = await Integration.LoginAdminOnDeviceAsync(app, "kasa-cihazi-1");
        var saved = await admin.PutAsJsonAsync("/api/v1/fiscal/tsm/settings", new { email = "kasa@ornek.com", password = "parola", csn = "AB123456", allDevices = false }).OkJsonAsync();
        Assert.Equal("***", saved.GetProperty("password").GetString());
        var test = await admin.PostAsync("/api/v1/fiscal/tsm/test", null).OkJsonAsync();
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        // The match id is the one registered above for the same csn.
        Assert.Equal("m-baglanti", test.GetProperty("matchId").GetString());
    }

    [Fact]
    public async Task Restoran_trial_is_refused_by_the_integration_routes()
    {
        await Integration.EnsureTrialAsync(app, "Restoran");
        var admin = await app.LoginAdminAsync();
        // Under a Restoran-only trial, both integration routes answer 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsync("/api/v1/integrations/trendyol/test", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsync("/api/v1/integrations/mikro/test", null)).StatusCode);
    }
}
