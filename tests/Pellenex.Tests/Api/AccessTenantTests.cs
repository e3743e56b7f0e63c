/*
 * Exercises the program as a multi-tenant host through two fixtures. TenantControlApp points the
 * tenant registry at the test database and fixes the platform key. Its test provisions a tenant
 * three times over HTTP (wrong key, right key, then the same body again) and signs the new
 * tenant's Admin in, dropping the tenant's database in a finally block. TwoTenantApp instead lists
 * two tenants in configuration, and creates and migrates the second database itself in
 * InitializeAsync before dropping it on disposal. Its tests check that a request reaches its
 * tenant by X-Tenant header, by the tenant inside a bearer token or by a guest menu token, and
 * that each tenant's rows stay in its own database.
 */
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
    /// <summary>
    /// Sent in the X-Platform-Key header by Send; any other value, such as the one in the first
    /// call of the test, must be refused with 401.
    /// </summary>
    public const string PlatformKey = "test-platform-key-0123456789abcdefghij";

    /// <summary>
    /// Runs the base configuration first, then overrides it: the tenant registry uses the same
    /// ConnectionString as the base host, and migrations at startup are switched off.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("TenantControl:ConnectionString", ConnectionString);
        builder.UseSetting("TenantControl:PlatformKey", PlatformKey);
        builder.UseSetting("Persistence:RunMigrationsOnStartup", "false");
    }
}

/// <summary>Provisioning a tenant creates, migrates and seeds its database and registers it.</summary>
public class AccessTenantTests(TenantControlApp app) : IClassFixture<TenantControlApp>
{
    [Fact]
    public async Task Platform_provisions_a_tenant_database_once_and_refuses_a_wrong_key()
    {
        // "t" plus the first 12 hex digits of a new GUID, e.g. t1a2b3c4d5e6f, so each run
        // provisions a new tenant; the same code names the database pellenex_{code} that finally
        // drops.
        var code = "t" + Guid.NewGuid().ToString("N")[..12];
        var client = app.CreateClient();
        var body = new { tenantId = Guid.NewGuid(), code, name = "Deneme Kafe" };
        // Placed before try, so if this assertion fails, the finally block with the DROP never
        // runs.
        var wrong = await Send(client, "yanlis-anahtar", body);
        // The response body is the assertion message, so a failure shows what the server answered.
        Assert.True(wrong.StatusCode == HttpStatusCode.Unauthorized, await wrong.Content.ReadAsStringAsync());
        try
        {
            var r = await Send(client, TenantControlApp.PlatformKey, body);
            var json = await r.Content.ReadFromJsonAsync<JsonElement>();
            Assert.True(r.IsSuccessStatusCode, json.ToString());
            // The provisioning reply must report a migration count above zero for the new
            // database.
            Assert.True(json.GetProperty("migrationsApplied").GetInt32() > 0);
            // The identical body sent again with the right key must give 409, which is the "once"
            // in the test name.
            Assert.Equal(HttpStatusCode.Conflict, (await Send(client, TenantControlApp.PlatformKey, body)).StatusCode);

            // The new tenant has its first-run rows: its Admin signs in by PIN through X-Tenant.
            var tenant = app.CreateClient();
            tenant.DefaultRequestHeaders.Add("X-Tenant", code);
            // Assert.Single fails on zero or several users, so the new tenant must start with
            // exactly one user, whose id is then used for PIN login.
            var admin = Assert.Single((await tenant.GetFromJsonAsync<JsonElement>("/api/v1/auth/users")).EnumerateArray());
            var login = await tenant.PostAsJsonAsync($"/api/v1/auth/users/{admin.GetProperty("id").GetGuid()}/pin-verify", new { pin = PellenexApp.AdminPin });
            Assert.True(login.IsSuccessStatusCode, await login.Content.ReadAsStringAsync());
        }
        finally
        {
            // Closes pooled Npgsql connections, including any the program still holds to the
            // tenant database, before the DROP.
            NpgsqlConnection.ClearAllPools();
            // Connects to the postgres maintenance database because PostgreSQL cannot drop the
            // database a session is connected to. Host and credentials are fixed here, not taken
            // from the fixture.
            await using var conn = new NpgsqlConnection("Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres");
            await conn.OpenAsync();
            // IF EXISTS lets cleanup pass when provisioning failed before creating the database,
            // and WITH (FORCE) ends any sessions still open on it.
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS pellenex_{code} WITH (FORCE)", conn).ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Builds a new HttpRequestMessage for each call, since one message cannot be sent twice. The
    /// key goes on the request rather than on the client, so each call can send a different key.
    /// </summary>
    private static Task<HttpResponseMessage> Send(HttpClient client, string key, object body)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/v1/admin/tenants/provision") { Content = JsonContent.Create(body) };
        req.Headers.Add("X-Platform-Key", key);
        return client.SendAsync(req);
    }
}

/// <summary>The guest program serving two tenants from configuration (Tenants:Entries), each in its own fresh, migrated database.</summary>
public class TwoTenantApp : GuestMenuApp
{
    /// <summary>
    /// Fixed tenant ids written into Tenants:Entries; kafe uses the base fixture's database, and
    /// market uses a database of its own.
    /// </summary>
    public static readonly Guid KafeId = Guid.Parse("a0000000-0000-0000-0000-00000000000a"), MarketId = Guid.Parse("b0000000-0000-0000-0000-00000000000b");
    /// <summary>
    /// A random suffix gives each fixture instance its own second database, e.g.
    /// pellenex_test_0f1e2d3c4b5a.
    /// </summary>
    private readonly string _market = "pellenex_test_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Keeps everything up to and including the last '=' of ConnectionString and appends _market,
    /// so "…;Database=abc" becomes "…;Database=" plus the new name. This relies on the database
    /// being the last key in the string.
    /// </summary>
    public string MarketConnectionString => ConnectionString[..(ConnectionString.LastIndexOf('=') + 1)] + _market;

    /// <summary>
    /// Writes the two tenants as flattened configuration array keys (Tenants:Entries:0:…,
    /// Tenants:Entries:1:…), with the code doubling as the name. Because startup migrations are
    /// off, InitializeAsync migrates both databases itself.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("Persistence:RunMigrationsOnStartup", "false");
        (Guid Id, string Code, string Cs)[] tenants = [(KafeId, "kafe", ConnectionString), (MarketId, "market", MarketConnectionString)];
        for (var i = 0; i < tenants.Length; i++)
        {
            builder.UseSetting($"Tenants:Entries:{i}:TenantId", tenants[i].Id.ToString());
            builder.UseSetting($"Tenants:Entries:{i}:Code", tenants[i].Code);
            builder.UseSetting($"Tenants:Entries:{i}:Name", tenants[i].Code);
            builder.UseSetting($"Tenants:Entries:{i}:LocalConnectionString", tenants[i].Cs);
        }
    }

    /// <summary>
    /// Order matters: the base fixture is initialised first, then the market database is created,
    /// and only then are both databases migrated.
    /// </summary>
    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        await Postgres($"CREATE DATABASE {_market}");
        // Built directly with default PersistenceOptions and a logger that discards output; both
        // runs must report Success.
        var runner = new Pellenex.Persistence.Migrations.MigrationRunner(null!,
            Microsoft.Extensions.Options.Options.Create(new Pellenex.Persistence.Options.PersistenceOptions()),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<Pellenex.Persistence.Migrations.MigrationRunner>.Instance);
        Assert.True(runner.Run(ConnectionString).Success);
        Assert.True(runner.Run(MarketConnectionString).Success);
    }

    /// <summary>
    /// Disposes the host first, then clears the Npgsql pools so that no pooled connection keeps the
    /// market database open, then drops it; FORCE ends any remaining sessions.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await Postgres($"DROP DATABASE IF EXISTS {_market} WITH (FORCE)");
    }

    /// <summary>
    /// Runs one statement on the postgres maintenance database of the same server, reached by the
    /// same last-'=' rewrite as MarketConnectionString, because DROP DATABASE needs a session on
    /// another database.
    /// </summary>
    private async Task Postgres(string sql)
    {
        await using var conn = new NpgsqlConnection(ConnectionString[..(ConnectionString.LastIndexOf('=') + 1)] + "postgres");
        await conn.OpenAsync();
        await new NpgsqlCommand(sql, conn).ExecuteNonQueryAsync();
    }

    /// <summary>Signs the tenant's seeded Admin in through X-Tenant; the returned client carries only the token.</summary>
    public async Task<HttpClient> LoginAdminAsync(string tenant)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("X-Tenant", tenant);
        // The header-only client reads the user list; Single with role Admin throws unless the
        // tenant has exactly one Admin.
        var admin = (await client.GetFromJsonAsync<JsonElement>("/api/v1/auth/users")).EnumerateArray().Single(u => u.GetProperty("role").GetString() == "Admin");
        // The PIN login still goes through the X-Tenant header; only the token from its reply is
        // carried on.
        var login = await (await client.PostAsJsonAsync($"/api/v1/auth/users/{admin.GetProperty("id").GetGuid()}/pin-verify", new { pin = AdminPin })).OkJson();
        return WithToken(login.GetProperty("token").GetString()!);
    }

    /// <summary>
    /// A fresh client with only the bearer header, so any request made with it must take its tenant
    /// from the token.
    /// </summary>
    public HttpClient WithToken(string token)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}

/// <summary>Two tenants from configuration: each request reaches its own tenant's database, by header or by the token's tenant.</summary>
public class TwoTenantTests(TwoTenantApp app) : IClassFixture<TwoTenantApp>
{
    [Fact]
    public async Task A_paired_device_and_its_staff_login_work_by_the_tokens_tenant_without_a_header()
    {
        // Runs in the market tenant, so the pairing code, device and logins below all belong to
        // its database.
        var admin = await app.LoginAdminAsync("market");
        var qr = await (await admin.PostAsJsonAsync("/api/v1/devices/pairing-codes", new { kind = "Tablet", deviceName = "Kasa Tablet" })).OkJson();
        var anon = app.CreateClient();
        // Pairing and device-token calls carry no token yet, so this client names the tenant by
        // header.
        anon.DefaultRequestHeaders.Add("X-Tenant", "market");
        var paired = await (await anon.PostAsJsonAsync("/api/v1/devices/pair",
            new { code = qr.GetProperty("code").GetString(), deviceName = "Kasa Tablet", platform = "android", appVersion = "1" })).OkJson();
        var dt = await (await anon.PostAsJsonAsync("/api/v1/devices/token",
            new { deviceId = paired.GetProperty("deviceId").GetGuid(), deviceSecret = paired.GetProperty("deviceSecret").GetString() })).OkJson();

        // From here on the device sends only its token; the token names the tenant.
        var device = app.WithToken(dt.GetProperty("deviceToken").GetString()!);
        // The device client sends no X-Tenant header, so the user list and staff login below reach
        // the market database only through the tenant named in the device token.
        var users = await (await device.GetAsync("/api/v1/devices/me/users")).OkJson();
        var adminId = users.EnumerateArray().Single(u => u.GetProperty("role").GetString() == "Admin").GetProperty("id").GetGuid();
        var login = await (await device.PostAsJsonAsync("/api/v1/devices/me/login", new { userId = adminId, pin = PellenexApp.AdminPin })).OkJson();
        var staff = app.WithToken(login.GetProperty("token").GetString()!);
        // SignalR negotiate is sent on a client with neither header nor bearer, with the staff
        // token passed only as access_token in the query; OkJson requires success.
        await (await app.CreateClient().PostAsync($"/hub/negotiate?negotiateVersion=1&access_token={login.GetProperty("token").GetString()}", null)).OkJson();
        var listed = await (await staff.GetAsync("/api/v1/devices")).OkJson();
        // Assert.Single needs exactly one device listed for the staff token: the tablet paired
        // above.
        Assert.Equal("Kasa Tablet", Assert.Single(listed.EnumerateArray()).GetProperty("name").GetString());
    }

    [Fact]
    public async Task Each_tenant_works_in_its_own_database_and_a_guest_menu_token_is_found_in_the_second_tenant()
    {
        var kafe = await app.LoginAdminAsync("kafe");
        var market = await app.LoginAdminAsync("market");
        // The reference catalogue worker loaded the second tenant's database at start too.
        var reference = await (await market.GetAsync("/api/v1/catalog/reference/by-barcode/8699990000026")).OkJson();
        Assert.Equal("Maden Suyu", reference.GetProperty("name").GetString());

        // Setup runs in market only: a product, a menu publication, the QR menu switched on, table
        // M1, then a QR token bound to that table.
        await market.CreateProductAsync("Susamlı Simit", 15m);
        await (await market.PostAsJsonAsync("/api/v1/catalog/menu-publications", new { note = "QR" })).OkJson();
        await (await market.PostAsJsonAsync("/api/v1/qr-menu/enabled", new { enabled = true })).OkJson();
        var table = await (await market.PostAsJsonAsync("/api/v1/tables/management", new { code = "M1", name = "Masa M1", section = "Salon", capacity = 2 })).OkJson();
        var token = await (await market.PostAsJsonAsync("/api/v1/qr-menu/tokens", new { label = "Masa M1", tableId = table.GetProperty("id").GetGuid() })).OkJson();

        // The same search finds the product for market and not for kafe, so the two tenants do not
        // share catalogue rows.
        Assert.Contains("Susamlı Simit", (await (await market.GetAsync("/api/v1/catalog/products?search=Simit")).OkJson()).ToString());
        Assert.DoesNotContain("Susamlı Simit", (await (await kafe.GetAsync("/api/v1/catalog/products?search=Simit")).OkJson()).ToString());
        // An anonymous client with no header or token, so the menu must be resolved from the QR
        // token alone, which belongs to market. The token is escaped because it goes into the
        // query string.
        var menu = await (await app.CreateClient().GetAsync($"/guest/v1/menu?t={Uri.EscapeDataString(token.GetProperty("token").GetString()!)}")).OkJson();
        Assert.Contains("Susamlı Simit", menu.ToString());
    }
}
