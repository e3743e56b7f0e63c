/*
 * Publishes the saved menu through the program to the stub server and brings a guest order back
 * through it. WebMenuApp builds on LicensedApp and adds a web menu client aimed at the stub, using
 * SupportApp's fixed token source. The test sets up a business name, a product, a menu
 * publication, a table with a QR token and the web menu settings, then publishes and reads the
 * snapshot the stub received. It then posts an order request to the stub and polls the program's
 * QR order list until the relay loop has brought the order in.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Pellenex.Api.WebMenu;
using Pellenex.Tests.Integrations;
using Xunit;
using static Pellenex.Tests.Api.CatalogTests;
using static Pellenex.Tests.Api.SellingRetailTests;

namespace Pellenex.Tests.Api;

/// <summary>The program with its web menu client on the WebMenu stand-in. The licence server mints no lease tokens, so the
/// client gets a test token source and counts as online-activated; tables and QR tokens need modules no single trial grants.</summary>
public class WebMenuApp : LicensedApp
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // This instance is added after earlier registrations, so a single-service resolve returns
        // it.
        builder.ConfigureTestServices(s =>
            s.AddSingleton(new RaltetraWebMenuClient(new HttpClient { BaseAddress = new Uri(StubServer.Url) }, new SupportApp.TestTokens(), () => true)));
    }
}

/// <summary>Web menu: the saved menu is published to Raltetra by publish-now, and a guest order placed there reaches
/// the program through the relay cycle of the hosted loop.</summary>
[Collection(StubCollection.Name)]
public class WebMenuTests(WebMenuApp app, StubServer stubs) : IClassFixture<WebMenuApp>
{
    [Fact]
    public async Task Menu_is_published_and_a_guest_order_comes_back_through_the_relay()
    {
        var c = await OpenTillAsync(app);
        await Ok(await c.PutAsJsonAsync("/api/v1/settings/business", new { name = "Deniz Lokantası" }));
        var product = await CreateProductAsync(c, "Mantı", 150m, "869" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999));
        await Ok(await c.PostAsJsonAsync("/api/v1/catalog/menu-publications", new { note = "Web" }));
        // The snapshot later must hold exactly one ordering table, the W9 table created here and
        // given a QR token on the next line.
        var table = (await Ok(await c.PostAsJsonAsync("/api/v1/tables/management", new { code = "W9", name = "Masa W9", section = "Salon", capacity = 4 }))).GetProperty("id").GetGuid();
        await Ok(await c.PostAsJsonAsync("/api/v1/qr-menu/tokens", new { label = "Masa W9", tableId = table }));

        await Ok(await c.PutAsJsonAsync("/api/v1/web-menu", new { enabled = true, slug = "deniz-lokantasi", showPrices = true, guestOrders = true }));
        // Publishing answers with state published, and a later GET of the settings must report the
        // same state.
        Assert.Equal("published", (await Ok(await c.PostAsync("/api/v1/web-menu/publish", null))).GetProperty("state").GetString());
        Assert.Equal("published", (await Ok(await c.GetAsync("/api/v1/web-menu"))).GetProperty("state").GetString());
        // The snapshot is read from the stub's test route, so the check is on what actually
        // arrived there, not on the program's own view.
        var snapshot = (await Ok(await stubs.Http.GetAsync("/test/webmenu"))).GetProperty("snapshot");
        var item = snapshot.GetProperty("categories").EnumerateArray().SelectMany(k => k.GetProperty("items").EnumerateArray())
            .Single(i => i.GetProperty("name").GetString() == "Mantı");
        // The product's price of 150 appears unchanged in the published item, with showPrices set
        // to true.
        Assert.Equal(150m, item.GetProperty("price").GetDecimal());

        // A visit of two guests is opened on the table before the guest order is sent.
        await Ok(await c.PostAsJsonAsync($"/api/v1/tables/{table}/visit", new { guestCount = 2 }));
        // The order request carries the digest of that single ordering table from the published
        // snapshot.
        var digest = Assert.Single(snapshot.GetProperty("ordering").GetProperty("tables").EnumerateArray()).GetProperty("digest").GetString();
        // The session key is 32 random bytes in base64url form: 44 base64 characters, less the one
        // '=' of padding, leave 43, with '+' and '/' replaced by '-' and '_'.
        var sessionKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        await Ok(await stubs.Http.PostAsJsonAsync("/test/webmenu/requests", new
        {
            kind = "order", requestId = Guid.NewGuid(), sessionKey, digest, lines = new[] { new { productId = product, quantity = 2 } },
        }));

        JsonElement orders;
        // Polls every 500 ms for up to three relay periods, stopping as soon as any order shows;
        // if time runs out with none, the Single below fails.
        for (var until = DateTime.UtcNow + WebMenuWorker.RelayEvery * 3; ; await Task.Delay(500))
        {
            orders = await Ok(await c.GetAsync("/api/v1/qr-orders"));
            if (orders.GetArrayLength() > 0 || DateTime.UtcNow > until) break;
        }
        var order = Assert.Single(orders.EnumerateArray());
        Assert.Equal(table, order.GetProperty("tableId").GetGuid());
        // The order arrives as Pending for the W9 table, and its one line carries the product and
        // a quantity of 2.
        Assert.Equal("Pending", order.GetProperty("status").GetString());
        var line = Assert.Single(order.GetProperty("lines").EnumerateArray());
        Assert.Equal(product, line.GetProperty("productId").GetGuid());
        Assert.Equal(2, line.GetProperty("quantity").GetInt32());
    }
}
