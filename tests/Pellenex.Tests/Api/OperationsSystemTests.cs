/*
 * Runs the operations endpoints against the shared PellenexApp database. A network printer is
 * pointed at a loopback TCP listener so the test slip bytes can be captured. The Sale template is
 * saved with a new width and refused when it has no blocks. The backup endpoint is checked for its
 * 401 and for a non-trivial body, the version probe for its component and state, and hub
 * negotiation for a token passed in the query string.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace Pellenex.Tests.Api;

/// <summary>Printers and templates, backup, version probe, hub negotiation.</summary>
public class OperationsSystemTests(PellenexApp app) : IClassFixture<PellenexApp>
{
    [Fact]
    public async Task A_network_printer_receives_the_test_slip_and_a_template_is_saved()
    {
        await app.EnsureTrialAsync("Restoran");
        var admin = await app.LoginAdminAsync();
        // Port 0 lets the system pick a free loopback port, which is read back so the printer
        // record targets this listener.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var printer = await (await admin.PostAsJsonAsync("/api/v1/printing/printers",
            new { name = "Mutfak", role = "Kitchen", transport = "Network", target = "127.0.0.1", port, widthChars = 42 })).OkJson();
        var id = printer.GetProperty("id").GetGuid();

        // The accept is started before the test call so the printer's connection is taken.
        // CopyToAsync reads until the sender closes the socket, so this task ends only once the
        // whole slip is sent.
        var received = Task.Run(async () =>
        {
            using var socket = await listener.AcceptTcpClientAsync();
            using var ms = new MemoryStream();
            await socket.GetStream().CopyToAsync(ms);
            return ms.ToArray();
        });
        var test = await (await admin.PostAsync($"/api/v1/printing/printers/{id}/test", null)).OkJson();
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        // The ten-second cap makes a printer call that never connects or never closes fail the
        // test instead of hanging it.
        Assert.NotEmpty(await received.WaitAsync(TimeSpan.FromSeconds(10)));
        var list = await (await admin.GetAsync("/api/v1/printing/printers")).OkJson();
        Assert.Contains(list.EnumerateArray(), p => p.GetProperty("id").GetGuid() == id);

        var template = await (await admin.GetAsync("/api/v1/printing/templates/Sale")).OkJson();
        var blocks = template.GetProperty("blocks");
        // The blocks read back are sent unchanged, so only widthChars and name differ from the
        // stored template.
        await (await admin.PutAsJsonAsync("/api/v1/printing/templates/Sale", new { widthChars = 32, name = "Dar", blocks })).OkJson();
        var saved = await (await admin.GetAsync("/api/v1/printing/templates/Sale")).OkJson();
        Assert.Equal(32, saved.GetProperty("widthChars").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest,
            (await admin.PutAsJsonAsync("/api/v1/printing/templates/Sale", new { widthChars = 32, name = "Boş", blocks = Array.Empty<object>() })).StatusCode);
    }

    [Fact]
    public async Task Backup_returns_a_pg_dump_file_and_version_reports_the_component()
    {
        // A client with no token gets 401 before any dump is produced.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().PostAsync("/api/v1/admin/backup", null)).StatusCode);
        var r = await (await app.LoginAdminAsync()).PostAsync("/api/v1/admin/backup", null);
        var bytes = await r.Content.ReadAsByteArrayAsync();
        // The body is decoded as text so a failing status shows the server's message.
        Assert.True(r.IsSuccessStatusCode, System.Text.Encoding.UTF8.GetString(bytes));
        Assert.True(bytes.Length > 1000);
        var version = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/v1/admin/version");
        Assert.Equal("PellenexApi", version.GetProperty("component").GetString());
        Assert.Equal("running", version.GetProperty("state").GetString());
    }

    [Fact]
    public async Task Hub_negotiates_a_connection_for_a_signed_in_user()
    {
        var admin = await app.LoginAdminAsync();
        // The token comes from the Authorization header that LoginAdminAsync set. It is sent as
        // access_token on a fresh client with no headers.
        var token = admin.DefaultRequestHeaders.Authorization!.Parameter;
        var body = await (await app.CreateClient().PostAsync($"/hub/negotiate?negotiateVersion=1&access_token={token}", null)).OkJson();
        Assert.False(string.IsNullOrEmpty(body.GetProperty("connectionToken").GetString()));
        Assert.Contains(body.GetProperty("availableTransports").EnumerateArray(), t => t.GetProperty("transport").GetString() == "WebSockets");
    }
}

/// <summary>A node with no sync server whose outbox keeps its rows for one second.</summary>
public class ShortOutboxApp : PellenexApp
{
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // A one-second retention and purge interval let a purge find expired rows well within the
        // polling window below.
        builder.UseSetting("Sync:OutboxRetention", "00:00:01");
        builder.UseSetting("Sync:OutboxPurgeInterval", "00:00:01");
    }
}

/// <summary>On a single node the outbox is trimmed once its rows are past retention.</summary>
public class LocalOutboxTests(ShortOutboxApp app) : IClassFixture<ShortOutboxApp>
{
    [Fact]
    public async Task A_single_node_trims_its_outbox_past_retention()
    {
        await app.EnsureTrialAsync("Restoran");
        await (await app.LoginAdminAsync()).CreateProductAsync("Gözleme", 60m);
        await using var conn = new Npgsql.NpgsqlConnection(app.ConnectionString);
        await conn.OpenAsync();
        long left = -1;
        // Up to 60 checks, with the 250 ms delay in the increment, give about 15 seconds. The loop
        // stops early at a count of 0, and starting left at -1 keeps an unread count from passing.
        for (var i = 0; i < 60 && left != 0; i++, await Task.Delay(250))
            left = (long)(await new Npgsql.NpgsqlCommand("SELECT count(*) FROM outbox_messages", conn).ExecuteScalarAsync())!;
        Assert.Equal(0, left);
    }
}
