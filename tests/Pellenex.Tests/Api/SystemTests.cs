/*
 * Covers fiscal device setup, the update check and the LAN and network settings through the API,
 * each test first calling EnsureTrialAsync for the Restoran trial on the shared PellenexApp host.
 * Ok and CreateProductAsync come from the static import of CatalogTests; the network test ends by
 * saving a setting on a separate host built by SettingsFileApp and reading it back after a
 * restart.
 */
using System.Net.Http.Json;
using Xunit;
using static Pellenex.Tests.Api.CatalogTests;

namespace Pellenex.Tests.Api;

/// <summary>Under the real Restoran trial: fiscal device setup, update check with updates off, LAN/network status.</summary>
public class SystemTests(PellenexApp app) : IClassFixture<PellenexApp>
{
    private async Task<HttpClient> AdminAsync()
    {
        await app.EnsureTrialAsync("Restoran");
        return await app.LoginAdminAsync();
    }

    [Fact]
    public async Task device_sync_mode_and_vat_section_map_cover_the_catalogue()
    {
        await app.EnsureTrialAsync("Restoran");
        var c = await SellingRetailTests.OpenTillAsync(app);
        // A fixed prefix plus a random ten-digit number gives each run a fresh barcode, so
        // repeated runs on the shared database do not clash.
        await CreateProductAsync(c, "Ayran", 25m, "869" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999));
        // The device reports two sections, taxRateBp 2000 on section 1 and 1000 on section 2, read
        // now.
        await Ok(await c.PostAsJsonAsync("/api/v1/fiscal/devices/sync", new
        {
            vendor = "Ingenico", model = "IWE280", serialNo = "JI20001", firmwareVersion = "1.0",
            sections = new[] { new { sectionNo = 1, name = "KDV 20", taxRateBp = 2000 }, new { sectionNo = 2, name = "KDV 10", taxRateBp = 1000 } },
            readAtUtc = DateTime.UtcNow,
        }));
        Assert.Contains("JI20001", (await Ok(await c.GetAsync("/api/v1/fiscal/devices/current"))).ToString());
        var mode = await Ok(await c.PutAsJsonAsync("/api/v1/fiscal/terminal/mode", new { mode = "Agent" }));
        Assert.Contains("Agent", mode.ToString());
        // Only rate 2000 is mapped, to section 1, and the reply must echo that rate.
        var maps = await Ok(await c.PutAsJsonAsync("/api/v1/fiscal/section-maps/rates", new { rates = new[] { new { taxRateBp = 2000, sectionNo = 1 } } }));
        Assert.Contains("2000", maps.ToString());
        var coverage = await Ok(await c.GetAsync("/api/v1/fiscal/sections/coverage"));
        Assert.True(coverage.GetProperty("deviceKnown").GetBoolean());
        // After the sync and this mapping, coverage must know the device and report zero
        // unresolved entries.
        Assert.Equal(0, coverage.GetProperty("unresolvedCount").GetInt32());
    }

    [Fact]
    public async Task update_check_finds_nothing_and_network_status_reads_back()
    {
        var c = await AdminAsync();
        var update = await Ok(await c.PostAsync("/api/v1/system/update/check", null));
        // Updates are off in this host, so available is null, yet currentVersion must still be
        // filled.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, update.GetProperty("available").ValueKind);
        Assert.False(string.IsNullOrEmpty(update.GetProperty("currentVersion").GetString()));
        var cert = await Ok(await c.GetAsync("/api/v1/devices/lan-cert/status"));
        // Only checks that the certificate status route answers with some JSON value.
        Assert.NotEqual(System.Text.Json.JsonValueKind.Undefined, cert.ValueKind);
        var network = await Ok(await c.GetAsync("/api/v1/devices/network"));
        Assert.False(network.GetProperty("restartRequired").GetBoolean());
        // The second argument prints the whole response if configured is missing.
        Assert.True(network.TryGetProperty("configured", out _), network.ToString());

        // The PUT runs inside the callback; the JSON returned comes from the route named in the
        // last argument and must show remote access enabled with no restart pending.
        var restarted = await SettingsFileApp.AfterRestartAsync("Network:SettingsFile", async a =>
            await Ok(await a.PutAsJsonAsync("/api/v1/devices/network", new { lanCertEnabled = false, remoteAccessEnabled = true })), "/api/v1/devices/network");
        Assert.True(restarted.GetProperty("remote").GetProperty("enabled").GetBoolean(), restarted.ToString());
        Assert.False(restarted.GetProperty("restartRequired").GetBoolean());
    }
}
