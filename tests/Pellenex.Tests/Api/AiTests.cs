using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Pellenex.Api.Ai;
using Pellenex.Api.LanCert;
using Pellenex.Application.Services.Ai;
using Pellenex.Tests.Integrations;
using Xunit;

namespace Pellenex.Tests.Api;

/// <summary>The program with both AI clients on the AI stand-in. The licence server mints no lease tokens, so the credit
/// proxy gets a test token source; the key is kept in memory because FileAiKeyStore's DPAPI store throws off Windows.</summary>
public class AiApp : PellenexApp
{
    private sealed class TestTokens : ILanLicenseTokenSource
    {
        public string MachineId => "TEST";
        public Task<string> GetTokenAsync(bool forceRefresh, CancellationToken ct) => Task.FromResult("test-lease");
    }

    private sealed class MemoryKeyStore : IAiKeyStore
    {
        private string? _key;
        public void Save(string key) => _key = key;
        public string? Load() => _key;
        public void Delete() => _key = null;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("Ai:AnthropicBaseUrl", StubServer.Url + "/anthropic");
        builder.ConfigureTestServices(s =>
        {
            s.RemoveAll<IAiKeyStore>();
            s.AddSingleton<IAiKeyStore, MemoryKeyStore>();
            s.AddSingleton<IRaltetraAiClient>(new RaltetraAiClient(new HttpClient { BaseAddress = new Uri(StubServer.Url) }, new TestTokens(), () => true));
        });
    }
}

/// <summary>Under the real Restoran trial: missing menu texts are translated and screen designs generated on
/// Raltetra credit, credit is requested, then the same run goes through the customer's own Anthropic key.</summary>
[Collection(StubCollection.Name)]
public class AiTests(AiApp app) : IClassFixture<AiApp>
{
    [Fact]
    public async Task translate_missing_and_generate_run_on_credit_then_on_own_key()
    {
        await app.EnsureTrialAsync("Restoran");
        var c = await app.LoginAdminAsync();
        var (soup, _) = await c.CreateProductAsync("Mercimek Çorbası", 60m);
        await (await c.PutAsJsonAsync("/api/v1/catalog/management/i18n/languages", new { languages = new[] { "en" } })).OkJson();

        async Task<(JsonElement Translated, JsonElement Generated)> Run()
        {
            var t = await (await c.PostAsJsonAsync("/api/v1/ai/translate-missing", new { limit = 10 })).OkJson();
            var p = t.GetProperty("proposals").EnumerateArray().Single(p => p.GetProperty("entityId").GetGuid() == soup);
            Assert.Equal(("en", "Mercimek Çorbası"), (p.GetProperty("language").GetString(), p.GetProperty("name").GetString()));
            var g = await (await c.PostAsJsonAsync("/api/v1/ai/generate", new { prompt = "Kış kampanyası, sıcak çorbalar", count = 2 })).OkJson();
            Assert.Equal(["Kış kampanyası, sıcak çorbalar", "Kış kampanyası, sıcak çorbalar"],
                g.GetProperty("options").EnumerateArray().Select(o => o.GetProperty("headline").GetString()));
            return (t, g);
        }

        var credit = await (await c.GetAsync("/api/v1/ai/credit")).OkJson();
        var (balance, costs) = (credit.GetProperty("balance").GetInt32(), credit.GetProperty("costs"));
        var (translated, generated) = await Run();
        Assert.Equal(balance - costs.GetProperty("ceviri").GetInt32(), translated.GetProperty("creditBalance").GetInt32());
        Assert.Equal(balance - costs.GetProperty("ceviri").GetInt32() - costs.GetProperty("tasarim").GetInt32(), generated.GetProperty("creditBalance").GetInt32());
        var request = await (await c.PostAsJsonAsync("/api/v1/ai/credit/request", new { package = "kredi-100", note = "Menü çevirisi" })).OkJson();
        Assert.Equal("bekliyor", request.GetProperty("status").GetString());

        var settings = await (await c.PutAsJsonAsync("/api/v1/ai/key", new { key = "sk-ant-test-1234567890" })).OkJson();
        Assert.Equal("anthropic", settings.GetProperty("source").GetString());
        (translated, generated) = await Run();
        Assert.True(translated.GetProperty("inputTokens").GetInt32() > 0);
        Assert.True(generated.GetProperty("estimatedCostUsd").GetDecimal() > 0);
        var usage = await (await c.GetAsync("/api/v1/ai/settings")).OkJson();
        Assert.Equal(4, usage.GetProperty("monthRequests").GetInt32());
    }
}
