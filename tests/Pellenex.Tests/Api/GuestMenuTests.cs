/*
 * Integration tests run the program in an in-process test server with the guest menu and guest
 * ordering switched on. They cover QR menu tokens, translated and allergen-tagged items, item
 * availability, the guest logo, guest rate limiting, guest orders and staff calls, the waitlist,
 * campaigns and loyalty points. GuestMenuApp adds settings on top of LicensedApp and inserts
 * middleware so that /guest requests look as if they arrived on the guest port. LimitedGuestApp
 * and SettingsFileApp add further settings for the rate-limit and restart facts. GuestMenuTests
 * shares one GuestMenuApp across its facts, so each fact creates its own tables, products and
 * tokens under its own codes and names.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;
using static Pellenex.Tests.Api.CatalogTests;
using static Pellenex.Tests.Api.SellingRetailTests;

namespace Pellenex.Tests.Api;

/// <summary>The program with the guest menu and guest ordering on. TestServer has no second listener, so requests
/// under /guest arrive as if on the guest port.</summary>
public class GuestMenuApp : LicensedApp
{
    /// <summary>
    /// The middleware below writes this value into LocalPort for /guest requests, and
    /// GuestMenu:ListenUrl is built from it, so the configured guest address and the rewritten port
    /// agree.
    /// </summary>
    private const int GuestPort = 5070;
    /// <summary>
    /// Each instance gets its own guest settings file in the temp directory. The Guid suffix keeps
    /// separate app instances from reading one another's stored guest-menu state.
    /// </summary>
    private readonly string _settings = Path.Combine(Path.GetTempPath(), "pellenex-guest-" + Guid.NewGuid().ToString("N") + ".json");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Base settings are applied first, so every UseSetting below overrides whatever
        // LicensedApp set for the same key.
        base.ConfigureWebHost(builder);
        builder.UseSetting("GuestMenu:Enabled", "true");
        builder.UseSetting("GuestMenu:ListenUrl", $"http://127.0.0.1:{GuestPort}");
        builder.UseSetting("GuestMenu:SettingsFile", _settings);
        builder.UseSetting("GuestOrdering:Enabled", "true");
        // With a one-second sweep interval, the expiry fact only has to backdate a request and
        // poll for a few seconds.
        builder.UseSetting("GuestOrdering:ExpiryIntervalSeconds", "1");
        // A fresh temp directory gets a single index.html, and GarsonWeb:Path points at it. The
        // waiter-app fact checks for that page's text.
        var garson = Directory.CreateTempSubdirectory("pellenex-garson").FullName;
        File.WriteAllText(Path.Combine(garson, "index.html"), "<html>Pellenex Garson</html>");
        builder.UseSetting("GarsonWeb:Path", garson);
        // The rewrite is registered as an IStartupFilter, so it is placed in the pipeline ahead of
        // the program's own middleware.
        builder.ConfigureServices(s => s.AddSingleton<IStartupFilter>(new GuestPortFilter()));
    }

    /// <summary>
    /// Holds the port rewrite. A new instance is created for each host that GuestMenuApp
    /// configures.
    /// </summary>
    private sealed class GuestPortFilter : IStartupFilter
    {
        /// <summary>
        /// The Use call is added before next(app), so it runs ahead of every middleware and
        /// endpoint the program registers. The program's code therefore sees the guest port on any
        /// /guest request.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            // StartsWithSegments matches /guest and /guest/menu but not a path such as /guestbook.
            // Every other path keeps TestServer's own LocalPort.
            app.Use((ctx, n) => { if (ctx.Request.Path.StartsWithSegments("/guest")) ctx.Connection.LocalPort = GuestPort; return n(); });
            next(app);
        };
    }
}

/// <summary>The guest program allowing one guest request a minute.</summary>
public class LimitedGuestApp : GuestMenuApp
{
    /// <summary>
    /// Adds a limit of one permitted guest request per minute on top of all GuestMenuApp settings.
    /// Only the rate-limit fact builds this host, so the limit never reaches the shared fixture.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("GuestMenu:PermitPerMinute", "1");
    }
}

/// <summary>The program with its settings file at <c>key</c>; a second instance on the same file is the restart.</summary>
public class SettingsFileApp(string key, string file) : LicensedApp
{
    /// <summary>
    /// The settings file path is stored under whatever configuration key the caller passes, so any
    /// feature that persists settings to a file can use this class.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting(key, file);
    }

    /// <summary>Runs <paramref name="act"/> as Admin, restarts on the same settings file and returns GET <paramref name="url"/>.</summary>
    public static async Task<JsonElement> AfterRestartAsync(string key, Func<HttpClient, Task> act, string url)
    {
        // A new file for each call. Both instances below use this same path, and sharing it is
        // what makes the second instance a restart.
        var file = Path.Combine(Path.GetTempPath(), "pellenex-settings-" + Guid.NewGuid().ToString("N") + ".json");
        var before = new SettingsFileApp(key, file);
        await before.InitializeAsync();
        // The first instance is disposed in finally even if the action throws, so the second host
        // never runs alongside it.
        try { await act(await before.LoginAdminAsync()); }
        finally { await ((IAsyncLifetime)before).DisposeAsync(); }
        // The second instance is a separate host. Only what the first one wrote to the shared file
        // can carry over to it.
        var after = new SettingsFileApp(key, file);
        await after.InitializeAsync();
        // The file is deleted only after the second instance is disposed, whether or not the GET
        // succeeded.
        try { return await Ok(await (await after.LoginAdminAsync()).GetAsync(url)); }
        finally { await ((IAsyncLifetime)after).DisposeAsync(); File.Delete(file); }
    }
}

/// <summary>QR guest menu and ordering, walk-in waitlist, loyalty points and campaigns on a table bill. Their modules (QrMenu, QrOrders,
/// TableManagement, Restoran sales) come with no single trial, so the class runs with every module granted.</summary>
public class GuestMenuTests(GuestMenuApp app) : IClassFixture<GuestMenuApp>
{
    /// <summary>
    /// Creates a table with the given code, a fixed section and capacity 4, and returns its id.
    /// Each fact passes its own code because the fixture's database is shared.
    /// </summary>
    private static async Task<Guid> TableAsync(HttpClient c, string code) =>
        (await Ok(await c.PostAsJsonAsync("/api/v1/tables/management", new { code, name = "Masa " + code, section = "Salon", capacity = 4 }))).GetProperty("id").GetGuid();

    /// <summary>
    /// The create call's result isn't used. The product is read back by its barcode to get the
    /// stored JSON, including the id the facts need.
    /// </summary>
    private static async Task<JsonElement> ProductAsync(HttpClient c, string name, decimal price)
    {
        // NextInt64's upper bound is exclusive, so the suffix is always ten digits and the barcode
        // always has 13 characters, for example 869 followed by 4821093375.
        var barcode = "869" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        await CreateProductAsync(c, name, price, barcode);
        return await Ok(await c.GetAsync($"/api/v1/catalog/products/by-barcode/{barcode}"));
    }

    /// <summary>
    /// No file exists for this path in the temp directory. The fact still expects the index.html
    /// text, so the program is expected to serve that page for routes under /garson.
    /// </summary>
    [Fact]
    public async Task Waiter_tablet_opens_the_garson_web_app()
    {
        var page = await app.CreateClient().GetAsync("/garson/masalar");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("Pellenex Garson", await page.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task enabled_menu_token_lets_an_anonymous_guest_browse()
    {
        // The product is created and the menu published before any guest read, so the soup is
        // expected in what the guest sees.
        var c = await app.LoginAdminAsync();
        await ProductAsync(c, "Mercimek Çorbası", 90m);
        await Ok(await c.PostAsJsonAsync("/api/v1/catalog/menu-publications", new { note = "QR" }));
        // Status already reads enabled because GuestMenuApp sets GuestMenu:Enabled. Posting
        // enabled=true again is expected to report that no restart is needed.
        var status = await Ok(await c.GetAsync("/api/v1/qr-menu/status"));
        Assert.True(status.GetProperty("enabled").GetBoolean());
        var toggled = await Ok(await c.PostAsJsonAsync("/api/v1/qr-menu/enabled", new { enabled = true }));
        Assert.False(toggled.GetProperty("restartRequired").GetBoolean());
        var table = await TableAsync(c, "Q1");
        // The token is bound to a table. The response carries the token string and a guest URL
        // built from it, which the next lines check.
        var token = await Ok(await c.PostAsJsonAsync("/api/v1/qr-menu/tokens", new { label = "Masa Q1", tableId = table }));
        var t = token.GetProperty("token").GetString()!;
        Assert.Contains("/guest/menu?t=", token.GetProperty("guestUrl").GetString());
        Assert.Contains((await Ok(await c.GetAsync("/api/v1/qr-menu/tokens"))).EnumerateArray(), x => x.GetProperty("label").GetString() == "Masa Q1");

        // CreateClient without a login plays the anonymous guest. The token in the query string is
        // its only credential.
        var guest = app.CreateClient();
        // The token is passed through Uri.EscapeDataString because it travels as a query value.
        var menu = await Ok(await guest.GetAsync($"/guest/v1/menu?t={Uri.EscapeDataString(t)}"));
        Assert.Contains("Mercimek Çorbası", menu.ToString());
        // The HTML page and the JSON API are expected to render the same published menu for one
        // token.
        var html = await guest.GetAsync($"/guest/menu?t={Uri.EscapeDataString(t)}");
        Assert.Equal(HttpStatusCode.OK, html.StatusCode);
        Assert.Contains("Mercimek Çorbası", await html.Content.ReadAsStringAsync());

        // The token is deleted by its id, not by its string. The same string then gets 404 from
        // the guest API.
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/v1/qr-menu/tokens/{token.GetProperty("id").GetGuid()}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await guest.GetAsync($"/guest/v1/menu?t={Uri.EscapeDataString(t)}")).StatusCode);
        // A malformed token gets a 404 HTML page whose message text is checked, rather than a bare
        // status code.
        var bad = await guest.GetAsync("/guest/menu?t=short");
        Assert.Equal(HttpStatusCode.NotFound, bad.StatusCode);
        Assert.Contains("Menü bağlantısı geçersiz", await bad.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task translations_and_allergens_reach_the_qr_menu_and_the_kiosk()
    {
        var c = await app.LoginAdminAsync();
        var soup = await ProductAsync(c, "Yayla Çorbası", 80m);
        var id = soup.GetProperty("id").GetGuid();
        // English is first added as a catalogue language. The product then gets an English name
        // and description, one contained allergen, one trace and one diet tag.
        await Ok(await c.PutAsJsonAsync("/api/v1/catalog/management/i18n/languages", new { languages = new[] { "en" } }));
        await Ok(await c.PutAsJsonAsync("/api/v1/catalog/management/i18n", new
        {
            translations = new[] { new { entityType = "product", entityId = id, language = "en", name = "Red Lentil Soup", description = "With mint" } },
            foods = new[] { new { productId = id, contains = new[] { "gluten" }, traces = new[] { "milk" }, tags = new[] { "vegetarian" } } },
        }));
        // The menu is published after the i18n write, so the publication is expected to carry the
        // translation and allergen data.
        await Ok(await c.PostAsJsonAsync("/api/v1/catalog/menu-publications", new { note = "i18n" }));
        var t = (await Ok(await c.PostAsJsonAsync("/api/v1/qr-menu/tokens", new { label = "Masa I1", tableId = await TableAsync(c, "I1") }))).GetProperty("token").GetString()!;
        var guest = app.CreateClient();
        var menu = await Ok(await guest.GetAsync($"/guest/v1/menu?t={Uri.EscapeDataString(t)}"));
        // Flattens every category's items and picks this product by id. Single fails if the
        // product is missing or listed twice.
        var item = menu.GetProperty("categories").EnumerateArray().SelectMany(k => k.GetProperty("items").EnumerateArray()).Single(i => i.GetProperty("id").GetGuid() == id);
        Assert.Equal(("Red Lentil Soup", "gluten", "milk"), (item.GetProperty("translations").GetProperty("en").GetProperty("name").GetString(),
            item.GetProperty("allergens")[0].GetString(), item.GetProperty("traces")[0].GetString()));
        // With lang=en the page is expected to show the English name and the English traces
        // wording.
        var html = await guest.GetStringAsync($"/guest/menu?t={Uri.EscapeDataString(t)}&lang=en");
        Assert.Contains("Red Lentil Soup", html);
        Assert.Contains("May contain traces of", html);
        // The x filter hides items that contain an allergen, and the f filter keeps only items
        // with a tag. The soup contains gluten and is tagged vegetarian, so x=gluten and f=vegan
        // hide it while f=vegetarian shows it.
        Assert.DoesNotContain("Red Lentil Soup", await guest.GetStringAsync($"/guest/menu?t={Uri.EscapeDataString(t)}&lang=en&x=gluten"));
        Assert.Contains("Red Lentil Soup", await guest.GetStringAsync($"/guest/menu?t={Uri.EscapeDataString(t)}&lang=en&f=vegetarian"));
        Assert.DoesNotContain("Red Lentil Soup", await guest.GetStringAsync($"/guest/menu?t={Uri.EscapeDataString(t)}&lang=en&f=vegan"));

        // The kiosk menu is read through the staff login, not a token. It is expected to carry the
        // same translation, tag and English allergen label.
        await Ok(await c.PutAsJsonAsync("/api/v1/kiosk/settings", new { enabled = true, welcomeText = "Hoş geldiniz", languages = new[] { "en" } }));
        var kiosk = await Ok(await c.GetAsync("/api/v1/kiosk/menu"));
        var k = kiosk.GetProperty("categories").EnumerateArray().SelectMany(x => x.GetProperty("items").EnumerateArray()).Single(i => i.GetProperty("id").GetGuid() == id);
        Assert.Equal(("Red Lentil Soup", "vegetarian"), (k.GetProperty("translations").GetProperty("en").GetProperty("name").GetString(), k.GetProperty("tags")[0].GetString()));
        Assert.Equal("Gluten", kiosk.GetProperty("allergenLabels").EnumerateArray().Single(a => a.GetProperty("code").GetString() == "gluten").GetProperty("names").GetProperty("en").GetString());
    }

    [Fact]
    public async Task item_86ed_by_the_kitchen_reads_unavailable_on_the_till_kiosk_and_guest_menu_until_cleared()
    {
        // The till is opened as staff. A Kitchen-role user created with a PIN then marks the
        // product unavailable, as the kitchen would.
        var c = await OpenTillAsync(app);
        var id = (await ProductAsync(c, "Sütlaç", 70m)).GetProperty("id").GetGuid();
        await Ok(await c.PostAsJsonAsync("/api/v1/catalog/menu-publications", new { note = "86" }));
        var t = (await Ok(await c.PostAsJsonAsync("/api/v1/qr-menu/tokens", new { label = "Masa U1", tableId = await TableAsync(c, "U1") }))).GetProperty("token").GetString()!;
        await Ok(await c.PutAsJsonAsync("/api/v1/kiosk/settings", new { enabled = true, welcomeText = "Hoş geldiniz", languages = new[] { "en" } }));
        var cookId = (await Ok(await c.PostAsJsonAsync("/api/v1/users/management", new { fullName = "Aşçı Bir", username = "asci22", role = "Kitchen", pin = "2468", canEnterStock = false }))).GetProperty("id").GetGuid();
        var cook = await app.LoginAsync("kds-cook", pin: "2468", userId: cookId);
        // The until time is taken before the PUT. The later check allows one second of difference
        // between the sent and stored values.
        var until = DateTime.UtcNow.AddHours(2);
        Assert.Equal(HttpStatusCode.NoContent, (await cook.PutAsJsonAsync($"/api/v1/catalog/products/{id}/availability", new { unavailable = true, untilUtc = until, reason = "Bitti" })).StatusCode);

        // Reads isAvailable for this product from all three surfaces: the till product search, the
        // staff kiosk menu, and the guest menu through a new anonymous client.
        async Task<(bool Till, bool Kiosk, bool Guest)> ReadAsync()
        {
            var till = (await Ok(await c.GetAsync("/api/v1/catalog/products?search=Sütlaç"))).EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == id);
            JsonElement Item(JsonElement menu) => menu.GetProperty("categories").EnumerateArray().SelectMany(k => k.GetProperty("items").EnumerateArray()).Single(i => i.GetProperty("id").GetGuid() == id);
            var kiosk = Item(await Ok(await c.GetAsync("/api/v1/kiosk/menu")));
            var guest = Item(await Ok(await app.CreateClient().GetAsync($"/guest/v1/menu?t={Uri.EscapeDataString(t)}")));
            return (till.GetProperty("isAvailable").GetBoolean(), kiosk.GetProperty("isAvailable").GetBoolean(), guest.GetProperty("isAvailable").GetBoolean());
        }
        Assert.Equal((false, false, false), await ReadAsync());
        // The product also appears on the unavailable list with the reason and until time it was
        // given.
        var row = (await Ok(await c.GetAsync("/api/v1/catalog/unavailable-products"))).EnumerateArray().Single(x => x.GetProperty("productId").GetGuid() == id);
        Assert.Equal("Bitti", row.GetProperty("reason").GetString());
        // ToUniversalTime brings the parsed time into UTC before it is compared with the sent
        // value.
        Assert.Equal(until, row.GetProperty("unavailableUntilUtc").GetDateTime().ToUniversalTime(), TimeSpan.FromSeconds(1));

        // Clearing sends unavailable=false with no until time or reason. All three surfaces are
        // then expected to read available again.
        Assert.Equal(HttpStatusCode.NoContent, (await cook.PutAsJsonAsync($"/api/v1/catalog/products/{id}/availability", new { unavailable = false })).StatusCode);
        Assert.Equal((true, true, true), await ReadAsync());
    }

    [Fact]
    public async Task logo_put_by_staff_is_served_to_the_guest_and_a_non_image_is_refused()
    {
        var c = await app.LoginAdminAsync();
        // A token without a table is enough to fetch the logo.
        var token = (await Ok(await c.PostAsJsonAsync("/api/v1/qr-menu/tokens", new { label = "Masa L1", tableId = (Guid?)null }))).GetProperty("token").GetString();
        // The bytes are uploaded as image/png and are expected back byte for byte with the same
        // media type. The second upload keeps the image/png header but has a text body, and the
        // fact expects 400, so the body is what gets judged.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        var put = await c.PutAsync("/api/v1/qr-menu/logo", new ByteArrayContent(png) { Headers = { ContentType = new("image/png") } });
        Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
        var served = await app.CreateClient().GetAsync($"/guest/assets/logo?t={Uri.EscapeDataString(token!)}");
        Assert.Equal("image/png", served.Content.Headers.ContentType?.MediaType);
        Assert.Equal(png, await served.Content.ReadAsByteArrayAsync());
        var text = await c.PutAsync("/api/v1/qr-menu/logo", new ByteArrayContent("not an image"u8.ToArray()) { Headers = { ContentType = new("image/png") } });
        Assert.Equal(HttpStatusCode.BadRequest, text.StatusCode);
    }

    [Fact]
    public async Task menu_switched_on_is_on_after_the_restart()
    {
        // SettingsFileApp derives from LicensedApp, not GuestMenuApp, so the enabled state read
        // after the restart is expected to come from the settings file the first instance wrote.
        var status = await SettingsFileApp.AfterRestartAsync("GuestMenu:SettingsFile",
            async c => await Ok(await c.PostAsJsonAsync("/api/v1/qr-menu/enabled", new { enabled = true })), "/api/v1/qr-menu/status");
        Assert.True(status.GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task guest_over_the_request_limit_is_told_to_wait()
    {
        // A separate host rather than the class fixture, so its one-per-minute limit can't affect
        // the other facts. It is disposed in finally.
        var limited = new LimitedGuestApp();
        await limited.InitializeAsync();
        try
        {
            var guest = limited.CreateClient();
            // The token "x" was never created. This first request still uses up the single permit,
            // so the second one, within the same minute, gets 429 with Retry-After 60 and a
            // message body.
            await guest.GetAsync("/guest/v1/menu?t=x");
            var r = await guest.GetAsync("/guest/v1/menu?t=x");
            Assert.Equal(HttpStatusCode.TooManyRequests, r.StatusCode);
            Assert.Equal("60", r.Headers.RetryAfter?.ToString());
            Assert.Contains("Çok fazla istek gönderildi", await r.Content.ReadAsStringAsync());
        }
        finally { await ((IAsyncLifetime)limited).DisposeAsync(); }
    }

    [Fact]
    public async Task guest_orders_and_calls_staff_accept_one_and_reject_another()
    {
        var c = await OpenTillAsync(app);
        var soup = await ProductAsync(c, "Ezogelin", 80m);
        await Ok(await c.PostAsJsonAsync("/api/v1/catalog/menu-publications", new { note = "QR sipariş" }));
        var table = await TableAsync(c, "Q2");
        var token = (await Ok(await c.PostAsJsonAsync("/api/v1/qr-menu/tokens", new { label = "Masa Q2", tableId = table }))).GetProperty("token").GetString();
        var guest = app.CreateClient();
        // The order page loads its script from /guest/assets/order.js with defer. The script is
        // served as JavaScript and calls the session endpoint.
        var page = await guest.GetAsync($"/guest/order?t={Uri.EscapeDataString(token!)}");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("<script src=\"/guest/assets/order.js\" defer>", await page.Content.ReadAsStringAsync());
        var js = await guest.GetAsync("/guest/assets/order.js");
        Assert.Equal(HttpStatusCode.OK, js.StatusCode);
        Assert.Equal("text/javascript", js.Content.Headers.ContentType?.MediaType);
        Assert.Contains("/guest/v1/order/session", await js.Content.ReadAsStringAsync());
        // Before a visit exists on the table, the session call reports TableNotOpen in its body
        // instead of opening a session.
        var closed = await Ok(await guest.PostAsJsonAsync("/guest/v1/order/session", new { t = token }));
        Assert.Equal("TableNotOpen", closed.GetProperty("status").GetString());

        // Opening a visit for two guests is what lets the next session call return Opened.
        await Ok(await c.PostAsJsonAsync($"/api/v1/tables/{table}/visit", new { guestCount = 2 }));
        // The hub listener connects before the guest acts, so it can receive the events that the
        // requests and the call raise.
        using var waiter = await HubListener.ConnectAsync(app, c);
        var session = await Ok(await guest.PostAsJsonAsync("/guest/v1/order/session", new { t = token }));
        Assert.Equal("Opened", session.GetProperty("status").GetString());
        // From here on, every guest call on this client sends the session secret in
        // X-Guest-Session.
        guest.DefaultRequestHeaders.Add("X-Guest-Session", session.GetProperty("sessionSecret").GetString());
        var productId = soup.GetProperty("id").GetGuid();
        // Each request carries its own requestId. The two requests, for 2 portions and 1 portion,
        // give two pending entries.
        await Ok(await guest.PostAsJsonAsync("/guest/v1/order/requests", new { requestId = Guid.NewGuid(), lines = new[] { new { productId, quantity = 2 } } }));
        await Ok(await guest.PostAsJsonAsync("/guest/v1/order/requests", new { requestId = Guid.NewGuid(), lines = new[] { new { productId, quantity = 1 } } }));
        // A staff call of kind Call. Only a non-empty outcome is checked here.
        var call = await Ok(await guest.PostAsJsonAsync("/guest/v1/order/calls", new { kind = "Call" }));
        Assert.False(string.IsNullOrEmpty(call.GetProperty("outcome").GetString()));
        // The waiter's hub connection hears the guest's order request and call.
        await waiter.WaitAsync(e => e.GetProperty("aggregateType").GetString() == "qr_order_requests" && e.GetProperty("payloadJson").GetString()!.Contains("Pending"));
        await waiter.WaitAsync(e => e.GetProperty("aggregateType").GetString() == "table_calls" && e.GetProperty("payloadJson").GetString()!.Contains(table.ToString()));
        // Exactly one open call is expected for this table, and acknowledging it removes it from
        // the open list.
        var open = Assert.Single((await Ok(await c.GetAsync("/api/v1/table-calls"))).EnumerateArray(), x => x.GetProperty("tableId").GetGuid() == table);
        Assert.Equal("Call", open.GetProperty("kind").GetString());
        var acked = await Ok(await c.PostAsync($"/api/v1/table-calls/{open.GetProperty("id").GetGuid()}/acknowledge", null));
        Assert.Equal("Acknowledged", acked.GetProperty("status").GetString());
        Assert.DoesNotContain((await Ok(await c.GetAsync("/api/v1/table-calls"))).EnumerateArray(), x => x.GetProperty("tableId").GetGuid() == table);

        // Exactly two pending requests are expected, with the 2-portion one listed first: the sale
        // from accepting pending[0] must hold quantity 2. The other request is rejected with a
        // reason.
        var pending = (await Ok(await c.GetAsync("/api/v1/qr-orders"))).EnumerateArray().ToList();
        Assert.Equal(2, pending.Count);
        var accepted = await Ok(await c.PostAsJsonAsync($"/api/v1/qr-orders/{pending[0].GetProperty("id").GetGuid()}/accept", new { requestId = Guid.NewGuid(), hold = false }));
        var saleId = accepted.GetProperty("saleId").GetGuid();
        await Ok(await c.PostAsJsonAsync($"/api/v1/qr-orders/{pending[1].GetProperty("id").GetGuid()}/reject", new { requestId = Guid.NewGuid(), reason = "Tükendi" }));
        var items = await Ok(await c.GetAsync($"/api/v1/sales/{saleId}/items"));
        Assert.Equal("Ezogelin", Assert.Single(items.EnumerateArray()).GetProperty("productNameSnapshot").GetString());
        Assert.Equal(2m, items[0].GetProperty("quantity").GetDecimal());
        // The guest's status lists both requests, the accepted one and the rejected one.
        var status = await Ok(await guest.GetAsync("/guest/v1/order/status"));
        Assert.Equal(2, status.GetProperty("requests").GetArrayLength());
    }

    [Fact]
    public async Task guest_at_a_joined_table_orders_with_an_option_into_the_group_bill_and_asks_for_it()
    {
        var c = await OpenTillAsync(app);
        var productId = (await ProductAsync(c, "Lahmacun", 100m)).GetProperty("id").GetGuid();
        // A required single-choice group (minSelect and maxSelect both 1) with a +15 option and a
        // +0 option. It is attached to the product before publishing so the guest menu carries it.
        var group = await Ok(await c.PostAsJsonAsync("/api/v1/catalog/management/modifier-groups", new
        { name = "Acı", minSelect = 1, maxSelect = 1, isPortion = false, isActive = true, sortOrder = 1, options = new[] { new { name = "Acılı", priceDelta = 15m }, new { name = "Acısız", priceDelta = 0m } } }));
        await Ok(await c.PutAsJsonAsync($"/api/v1/catalog/management/products/{productId}/modifier-groups", new { groupIds = new[] { group.GetProperty("id").GetGuid() } }));
        var hot = group.GetProperty("options").EnumerateArray().Single(o => o.GetProperty("name").GetString() == "Acılı").GetProperty("id").GetGuid();
        await Ok(await c.PostAsJsonAsync("/api/v1/catalog/menu-publications", new { note = "QR seçenek" }));
        var (main, side) = (await TableAsync(c, "J1"), await TableAsync(c, "J2"));
        var visit = await Ok(await c.PostAsJsonAsync($"/api/v1/tables/{main}/visit", new { guestCount = 2 }));
        var visitId = visit.GetProperty("id").GetGuid();
        // The side table joins the main table's visit, and the group label is expected to read
        // J1+J2. The guest count is then raised to 4 for the joined tables.
        var joined = await Ok(await c.PostAsJsonAsync($"/api/v1/visits/{visitId}/tables", new { tableId = side }));
        Assert.Equal("J1+J2", joined.GetProperty("groupLabel").GetString());
        Assert.Equal(4, (await Ok(await c.PatchAsJsonAsync($"/api/v1/visits/{visitId}", new { guestCount = 4 }))).GetProperty("guestCount").GetInt32());
        // The token belongs to the side table, yet the accepted order is expected on the visit's
        // one sale and bill.
        var token = (await Ok(await c.PostAsJsonAsync("/api/v1/qr-menu/tokens", new { label = "Masa J2", tableId = side }))).GetProperty("token").GetString();

        var guest = app.CreateClient();
        var menuItem = (await Ok(await guest.GetAsync($"/guest/v1/menu?t={token}"))).GetProperty("categories").EnumerateArray().SelectMany(k => k.GetProperty("items").EnumerateArray()).Single(i => i.GetProperty("id").GetGuid() == productId);
        Assert.Equal((100m, 15m), (menuItem.GetProperty("price").GetDecimal(), menuItem.GetProperty("optionGroups")[0].GetProperty("options").EnumerateArray().Single(o => o.GetProperty("id").GetGuid() == hot).GetProperty("priceDelta").GetDecimal()));
        // The HTML page shows the option price with a decimal comma and TL, so a delta of 15 reads
        // +15,00 TL.
        Assert.Contains("Acılı +15,00 TL", await guest.GetStringAsync($"/guest/menu?t={token}"));
        var session = await Ok(await guest.PostAsJsonAsync("/guest/v1/order/session", new { t = token }));
        Assert.Equal("Opened", session.GetProperty("status").GetString());
        guest.DefaultRequestHeaders.Add("X-Guest-Session", session.GetProperty("sessionSecret").GetString());
        // Two portions with the +15 option and a note. Unit price 100 + 15 = 115, and line total
        // 115 × 2 = 230.
        await Ok(await guest.PostAsJsonAsync("/guest/v1/order/requests", new { requestId = Guid.NewGuid(), lines = new[] { new { productId, optionIds = new[] { hot }, quantity = 2, note = "az soğan" } } }));
        // The pending request is found by the side table's id, and its line names the chosen
        // option.
        var pending = Assert.Single((await Ok(await c.GetAsync("/api/v1/qr-orders"))).EnumerateArray(), x => x.GetProperty("tableId").GetGuid() == side);
        Assert.Equal("Acılı", Assert.Single(pending.GetProperty("lines")[0].GetProperty("optionNames").EnumerateArray()).GetString());
        var accepted = await Ok(await c.PostAsJsonAsync($"/api/v1/qr-orders/{pending.GetProperty("id").GetGuid()}/accept", new { requestId = Guid.NewGuid(), hold = false }));
        var saleId = accepted.GetProperty("saleId").GetGuid();
        var item = Assert.Single((await Ok(await c.GetAsync($"/api/v1/sales/{saleId}/items"))).EnumerateArray());
        Assert.Equal((115m, 230m, "az soğan"), (item.GetProperty("unitPrice").GetDecimal(), item.GetProperty("lineTotal").GetDecimal(), item.GetProperty("note").GetString()));
        Assert.Equal("Acılı", Assert.Single(item.GetProperty("modifiers").EnumerateArray()).GetProperty("optionName").GetString());
        // After acceptance, the guest's status shows the table's order with the single accepted
        // line.
        var line = Assert.Single((await Ok(await guest.GetAsync("/guest/v1/order/status"))).GetProperty("tableOrder").EnumerateArray());
        Assert.Equal(2m, line.GetProperty("quantity").GetDecimal());

        // A Bill call is expected to be created and to mark the sale's table summary with a
        // bill-requested time. The grand total stays 230.
        Assert.Equal("Created", (await Ok(await guest.PostAsJsonAsync("/guest/v1/order/calls", new { kind = "Bill" }))).GetProperty("outcome").GetString());
        var summary = (await Ok(await c.GetAsync("/api/v1/sales/table-summaries"))).EnumerateArray().First(x => x.GetProperty("saleId").GetGuid() == saleId);
        Assert.Equal(230m, summary.GetProperty("grandTotal").GetDecimal());
        Assert.Equal(JsonValueKind.String, summary.GetProperty("billRequestedAtUtc").ValueKind);
    }

    [Fact]
    public async Task pending_guest_order_past_the_cutoff_expires_by_itself()
    {
        var c = await OpenTillAsync(app);
        var productId = (await ProductAsync(c, "Yayla", 70m)).GetProperty("id").GetGuid();
        await Ok(await c.PostAsJsonAsync("/api/v1/catalog/menu-publications", new { note = "QR süre" }));
        var table = await TableAsync(c, "Q3");
        var token = (await Ok(await c.PostAsJsonAsync("/api/v1/qr-menu/tokens", new { label = "Masa Q3", tableId = table }))).GetProperty("token").GetString();
        await Ok(await c.PostAsJsonAsync($"/api/v1/tables/{table}/visit", new { guestCount = 1 }));
        var guest = app.CreateClient();
        var session = await Ok(await guest.PostAsJsonAsync("/guest/v1/order/session", new { t = token }));
        guest.DefaultRequestHeaders.Add("X-Guest-Session", session.GetProperty("sessionSecret").GetString());
        await Ok(await guest.PostAsJsonAsync("/guest/v1/order/requests", new { requestId = Guid.NewGuid(), lines = new[] { new { productId, quantity = 1 } } }));

        await using var conn = new NpgsqlConnection(app.ConnectionString);
        await conn.OpenAsync();
        // The request is backdated an hour directly in the database, so it is already past the
        // cutoff. The sweep, set to run every second, is then expected to mark it Expired.
        await new NpgsqlCommand("UPDATE qr_order_requests SET created_at_utc = created_at_utc - interval '1 hour' WHERE table_id = @t", conn) { Parameters = { new("t", table) } }.ExecuteNonQueryAsync();
        // Polls the stored status up to 50 times, 200 ms apart, which is about 10 seconds. Polling
        // stops once it reads Expired.
        var status = "";
        // The delay sits in the iterator, so it also runs after the read that finds Expired,
        // before the condition ends the loop.
        for (var i = 0; i < 50 && status != "Expired"; i++, await Task.Delay(200))
        {
            // Filtering by table_id limits the read to this fact's single request.
            status = (string)(await new NpgsqlCommand("SELECT status FROM qr_order_requests WHERE table_id = @t", conn) { Parameters = { new("t", table) } }.ExecuteScalarAsync())!;
        }
        Assert.Equal("Expired", status);
    }

    [Fact]
    public async Task walk_in_party_waits_then_is_seated_another_leaves()
    {
        var c = await OpenTillAsync(app);
        var table = await TableAsync(c, "W1");
        // Only the first party gets a quoted wait. The second is added without one.
        var first = await Ok(await c.PostAsJsonAsync("/api/v1/waitlist", new { partySize = 3, customerName = "Ali", quotedWaitMinutes = 15 }));
        var second = await Ok(await c.PostAsJsonAsync("/api/v1/waitlist", new { partySize = 2, customerName = "Veli" }));
        var list = (await Ok(await c.GetAsync("/api/v1/waitlist"))).EnumerateArray().ToList();
        // Entries are expected in the order they were added, with position counted from 1.
        Assert.Equal(["Ali", "Veli"], list.Select(x => x.GetProperty("customerName").GetString()));
        Assert.Equal(1, list[0].GetProperty("position").GetInt32());
        // Seating a waiting party on a table returns status Seated and the id of the visit it
        // opens.
        var seated = await Ok(await c.PostAsJsonAsync($"/api/v1/waitlist/{first.GetProperty("id").GetGuid()}/seat", new { tableIds = new[] { table } }));
        Assert.Equal("Seated", seated.GetProperty("status").GetString());
        Assert.NotNull(seated.GetProperty("visitId").GetString());
        // Removing the other party with reason Left sets its status to Left. With neither party
        // still waiting, the list comes back empty.
        var left = await Ok(await c.PostAsJsonAsync($"/api/v1/waitlist/{second.GetProperty("id").GetGuid()}/remove", new { reason = "Left" }));
        Assert.Equal("Left", left.GetProperty("status").GetString());
        Assert.Empty((await Ok(await c.GetAsync("/api/v1/waitlist"))).EnumerateArray());
    }

    [Fact]
    public async Task percent_campaign_discounts_an_open_bill_once()
    {
        var c = await OpenTillAsync(app);
        var kebab = await ProductAsync(c, "Adana", 200m);
        // A 10 percent campaign on everything, expected to be eligible as soon as it is created.
        var campaign = await Ok(await c.PostAsJsonAsync("/api/v1/campaigns", new { name = "Öğle %10", kind = "PercentOff", value = 10m, scope = "All" }));
        var id = campaign.GetProperty("id").GetGuid();
        Assert.True((await Ok(await c.GetAsync("/api/v1/campaigns"))).EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == id).GetProperty("eligibleNow").GetBoolean());
        var table = await TableAsync(c, "C1");
        var sale = await Ok(await c.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new { tableId = table, newLines = new[] { Line(kebab, 2) }, requestId = Guid.NewGuid() }));
        var saleId = sale.GetProperty("saleId").GetGuid();
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/{saleId}/loyalty/campaigns", new { campaignId = id, requestId = Guid.NewGuid() }));
        // 2 × 200 = 400 on the bill, and 10 percent off 400 gives 360.
        Assert.Equal(360m, (await Ok(await c.GetAsync($"/api/v1/sales/{saleId}"))).GetProperty("grandTotal").GetDecimal());
        // A new requestId doesn't make the second application count as a different action: the
        // same campaign on the same bill returns 409.
        var again = await c.PostAsJsonAsync($"/api/v1/sales/{saleId}/loyalty/campaigns", new { campaignId = id, requestId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
    }

    [Fact]
    public async Task campaign_and_points_on_a_table_bill_reach_the_total_receipt_ledger_and_report()
    {
        var c = await OpenTillAsync(app);
        // The start of the report window is a minute in the past, so the window covers every
        // loyalty event this fact creates.
        var from = DateTime.UtcNow.AddMinutes(-1);
        var (kebab, tea) = (await ProductAsync(c, "Urfa", 200m), await ProductAsync(c, "Ayran", 10m));
        // 1 point earned per lira, 0.5 lira per redeemed point, a 10-point minimum, and redemption
        // capped at half the bill.
        await Ok(await c.PutAsJsonAsync("/api/v1/loyalty/program", new { earnPointsPerTry = 1m, redeemTryPerPoint = 0.5m, minRedeemPoints = 10, maxRedeemRatio = 0.5m, isActive = true }));
        var customer = (await Ok(await c.PostAsJsonAsync("/api/v1/customers", new { name = "Puan Can", phone = "0533" + Random.Shared.Next(1_000_000, 9_999_999) }))).GetProperty("id").GetGuid();
        await Ok(await c.PostAsJsonAsync($"/api/v1/loyalty/customers/{customer}/consents", new { purpose = "Loyalty", granted = true, textVersion = "v1", source = "Pos" }));
        // An opening balance of 100 points, which the report later shows as pointsAdjusted.
        await Ok(await c.PostAsJsonAsync($"/api/v1/loyalty/customers/{customer}/adjustments", new { points = 100, reason = "Açılış" }));
        var campaign = (await Ok(await c.PostAsJsonAsync("/api/v1/campaigns", new { name = "Urfa 20 TL", kind = "AmountOff", value = 20m, scope = "Product", productId = kebab.GetProperty("id").GetGuid(), isActive = true }))).GetProperty("id").GetGuid();

        // Bill: 200 + 2 × 10 = 220.
        var saleId = (await Ok(await c.PostAsJsonAsync("/api/v1/sales/restoran/add-items", new { tableId = await TableAsync(c, "L1"), newLines = new[] { Line(kebab, 1), Line(tea, 2) }, requestId = Guid.NewGuid() }))).GetProperty("saleId").GetGuid();
        // 20 off the one product: 220 − 20 = 200.
        Assert.Equal(200m, (await Ok(await c.PostAsJsonAsync($"/api/v1/sales/{saleId}/loyalty/campaigns", new { campaignId = campaign }))).GetProperty("grandTotal").GetDecimal());
        var attached = await Ok(await c.PutAsJsonAsync($"/api/v1/sales/{saleId}/loyalty/customer", new { customerId = customer }));
        // Half of 200 is 100 lira, which is 200 points at 0.5 each. That exceeds the 100-point
        // balance, so both the balance and maxRedeemPoints are expected to read 100.
        Assert.Equal((100, 100), (attached.GetProperty("balance").GetInt32(), attached.GetProperty("maxRedeemPoints").GetInt32()));
        var redeemed = await Ok(await c.PostAsJsonAsync($"/api/v1/sales/{saleId}/loyalty/redeem", new { points = 40 }));
        // 40 points × 0.5 = 20 off, so 200 − 20 = 180, and the balance drops to 100 − 40 = 60.
        Assert.Equal((180m, 60), (redeemed.GetProperty("grandTotal").GetDecimal(), redeemed.GetProperty("balance").GetInt32()));
        // The card payment matches the 180 total exactly, with no change given.
        await Ok(await c.PostAsJsonAsync($"/api/v1/sales/restoran/{saleId}/close-payment", new { payments = new[] { new { method = "Card", amount = 180m, changeGiven = 0m, terminalRef = "" } }, requestId = Guid.NewGuid() }));

        var receipt = await Ok(await c.GetAsync($"/api/v1/sales/{saleId}/receipt"));
        // The discount total is the campaign's 20 plus the points' 20, which is 40. The receipt
        // lists the two discounts in that order.
        Assert.Equal((180m, 40m), (receipt.GetProperty("grandTotal").GetDecimal(), receipt.GetProperty("discountTotal").GetDecimal()));
        Assert.Equal(["Kampanya: Urfa 20 TL 20", "Puan indirimi 20"], receipt.GetProperty("saleDiscounts").EnumerateArray().Select(d => $"{d.GetProperty("label").GetString()} {d.GetProperty("amount").GetDecimal():0}"));
        // Earning on the 180 paid, at 1 point per lira, adds 180 to the remaining 60, giving 240.
        Assert.Equal(240, (await Ok(await c.GetAsync($"/api/v1/loyalty/customers/{customer}"))).GetProperty("balance").GetInt32());
        var report = await Ok(await c.GetAsync($"/api/v1/loyalty/report?fromUtc={from:O}&toUtc={DateTime.UtcNow.AddMinutes(1):O}"));
        // The report window holds 180 points earned, 40 redeemed, 100 adjusted, and 20 lira of
        // point discounts.
        Assert.Equal((180L, 40L, 100L, 20m), (report.GetProperty("pointsEarned").GetInt64(), report.GetProperty("pointsRedeemed").GetInt64(), report.GetProperty("pointsAdjusted").GetInt64(), report.GetProperty("redeemDiscountTotal").GetDecimal()));
        var usage = report.GetProperty("campaigns").EnumerateArray().Single(u => u.GetProperty("campaignId").GetGuid() == campaign);
        // The campaign was applied once, for 20 off.
        Assert.Equal(("Urfa 20 TL", 1, 20m), (usage.GetProperty("name").GetString(), usage.GetProperty("usageCount").GetInt32(), usage.GetProperty("discountTotal").GetDecimal()));
    }
}
