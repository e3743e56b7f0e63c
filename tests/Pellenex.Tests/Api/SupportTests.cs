/*
 * Runs the program against the shared StubServer, with updates switched on and the support cloud
 * client replaced by one whose base address is the stub. SupportApp builds that host; SupportTests
 * starts the Restoran trial when needed, logs in as admin, drives the support and update endpoints
 * and checks what comes back through the program. The Collection attribute puts these tests in
 * StubCollection, whose one StubServer is used both by the host's clients and by the tests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Pellenex.Api.LanCert;
using Pellenex.Api.Support;
using Pellenex.Tests.Integrations;
using Xunit;

namespace Pellenex.Tests.Api;

/// <summary>The program with its support client on the support stand-in. The licence server mints no lease tokens, so
/// the client gets a test token source and counts as online-activated. Updates are on and ask the update stand-in.</summary>
public class SupportApp : PellenexApp
{
    /// <summary>
    /// Gives a fixed machine id and the same lease token whatever forceRefresh says, so no licence
    /// server has to issue tokens; WebMenuApp reuses this class.
    /// </summary>
    internal sealed class TestTokens : ILanLicenseTokenSource
    {
        public string MachineId => "TEST";
        public Task<string> GetTokenAsync(bool forceRefresh, CancellationToken ct) => Task.FromResult("test-lease");
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The base host is configured first, then update checks are enabled and the licence server
        // URL is pointed at the stub.
        base.ConfigureWebHost(builder);
        builder.UseSetting("Update:Enabled", "true");
        builder.UseSetting("Licensing:ServerUrl", StubServer.Url);
        builder.ConfigureTestServices(s =>
        {
            // RemoveAll drops every earlier ISupportCloudClient registration, so the instance
            // added below is the only one resolved.
            s.RemoveAll<ISupportCloudClient>();
            // The last argument always returns true, which makes the client act as
            // online-activated without a real activation.
            s.AddSingleton<ISupportCloudClient>(new RaltetraSupportClient(new HttpClient { BaseAddress = new Uri(StubServer.Url) }, new TestTokens(), () => true));
        });
    }
}

/// <summary>Under the real Restoran trial: an update check at the update stand-in; the support device is registered and a ticket is filed at the gateway.</summary>
[Collection(StubCollection.Name)]
public class SupportTests(SupportApp app, StubServer stubs) : IClassFixture<SupportApp>
{
    [Fact]
    public async Task device_is_registered_and_a_consented_ticket_reaches_the_gateway()
    {
        await app.EnsureTrialAsync("Restoran");
        var c = await app.LoginAdminAsync();
        var device = await (await c.PostAsJsonAsync("/api/v1/support/device", new { remoteId = "kasa_0001", unattended = true, password = "GizliParola12345" })).OkJson();
        Assert.True(device.GetProperty("unattended").GetBoolean());
        // Without consent the ticket is refused with 400, even though the device is registered and
        // a subject is given.
        var noConsent = await c.PostAsJsonAsync("/api/v1/support/tickets", new { subject = "Yazıcı", description = "", remoteId = "kasa_0001", consent = false });
        Assert.Equal(HttpStatusCode.BadRequest, noConsent.StatusCode);
        var ticket = await (await c.PostAsJsonAsync("/api/v1/support/tickets", new { subject = "Yazıcı basmıyor", description = "Mutfak yazıcısı", remoteId = "kasa_0001", consent = true })).OkJson();
        // A consented ticket comes back from the program with status "acik".
        Assert.Equal("acik", ticket.GetProperty("status").GetString());

        // The ticket list is read through the program, and the subject just filed must appear in
        // its tickets array.
        var gateway = await (await c.GetAsync("/api/v1/support/tickets")).OkJson();
        Assert.Contains(gateway.GetProperty("tickets").EnumerateArray(), t => t.GetProperty("subject").GetString() == "Yazıcı basmıyor");
    }

    [Fact]
    public async Task update_check_asks_the_stand_in_and_finds_nothing_to_install()
    {
        await app.EnsureTrialAsync("Restoran");
        var c = await app.LoginAdminAsync();
        var check = await (await c.PostAsync("/api/v1/system/update/check", null)).OkJson();
        // available is JSON null when nothing newer is offered; Idle with a null lastError shows
        // the check finished cleanly, and a set lastCheckedAt shows it was recorded.
        Assert.Equal(JsonValueKind.Null, check.GetProperty("available").ValueKind);
        Assert.Equal(("Idle", JsonValueKind.Null), (check.GetProperty("state").GetString(), check.GetProperty("lastError").ValueKind));
        Assert.NotEqual(JsonValueKind.Null, check.GetProperty("lastCheckedAt").ValueKind);
        // With nothing to install, the install request answers 409 and its body carries the
        // message checked below.
        var install = await c.PostAsJsonAsync("/api/v1/system/update/install", new { when = "now" });
        Assert.Equal(HttpStatusCode.Conflict, install.StatusCode);
        Assert.Contains("Kurulacak yeni sürüm yok", await install.Content.ReadAsStringAsync());
    }
}
