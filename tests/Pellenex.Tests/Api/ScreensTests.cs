/*
 * Exercises the menu-design, signage-content and AI-settings endpoints as a freshly logged-in
 * admin in each test. Image uploads all send one shared byte array, so every download can be
 * compared byte for byte with what was sent.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Xunit;
using static Pellenex.Tests.Api.CatalogTests;

namespace Pellenex.Tests.Api;

/// <summary>Menu designer, signage playlists, AI settings. MenuDesign is granted by no trial, so the
/// class runs with every module granted.</summary>
public class ScreensTests(LicensedApp app) : IClassFixture<LicensedApp>
{
    /// <summary>
    /// Body for every upload; the tests assert that logo and content downloads return exactly these
    /// bytes.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0];

    /// <summary>
    /// Builds a new content object for each request, tagged image/png, so each upload gets its own
    /// body.
    /// </summary>
    private static ByteArrayContent Image()
    {
        var body = new ByteArrayContent(Png);
        body.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        return body;
    }

    [Fact]
    public async Task design_is_created_given_a_logo_and_saved_with_its_row_version()
    {
        var c = await app.LoginAdminAsync();
        var created = await Ok(await c.PostAsJsonAsync("/api/v1/menu-designs", new { name = "Tahta Menü", kind = "board", document = new { pages = 1 } }));
        var id = created.GetProperty("id").GetGuid();
        var withLogo = await Ok(await c.PutAsync($"/api/v1/menu-designs/{id}/logo", Image()));
        Assert.True(withLogo.GetProperty("hasLogo").GetBoolean());
        Assert.Equal(Png, await c.GetByteArrayAsync($"/api/v1/menu-designs/{id}/logo"));
        // The save carries the row version returned by the logo upload, so the version has to be
        // taken after that upload and not from the create response.
        var saved = await Ok(await c.PutAsJsonAsync($"/api/v1/menu-designs/{id}", new { name = "Tahta Menü", kind = "board", document = new { pages = 2 }, rowVersion = withLogo.GetProperty("rowVersion").GetInt64() }));
        Assert.Equal(2, saved.GetProperty("document").GetProperty("pages").GetInt32());
        // Sending that same version again, after the save has moved it on, must fail with 409
        // Conflict.
        var stale = await c.PutAsJsonAsync($"/api/v1/menu-designs/{id}", new { name = "X", kind = "board", document = new { }, rowVersion = withLogo.GetProperty("rowVersion").GetInt64() });
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Contains((await Ok(await c.GetAsync("/api/v1/menu-designs"))).EnumerateArray(), d => d.GetProperty("id").GetGuid() == id);
    }

    [Fact]
    public async Task uploaded_image_is_scheduled_and_the_screen_plays_it()
    {
        var c = await app.LoginAdminAsync();
        var content = await Ok(await c.PostAsync("/api/v1/screen-contents/upload?name=Kampanya", Image()));
        var contentId = content.GetProperty("id").GetGuid();
        // Marking the uploaded content approved through a plain update is expected to be refused
        // with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PutAsJsonAsync($"/api/v1/screen-contents/{contentId}", new { name = "Kampanya", approved = true })).StatusCode);
        var item = await Ok(await c.PostAsJsonAsync("/api/v1/screen-contents/playlist", new { contentId, target = "tv", durationSeconds = 15 }));
        Assert.Equal(15, item.GetProperty("durationSeconds").GetInt32());
        var playing = await Ok(await c.GetAsync("/api/v1/screen-contents/playlist?target=tv"));
        // Single also proves that the tv playlist holds only this one item in this fixture.
        Assert.Equal(contentId, Assert.Single(playing.EnumerateArray()).GetProperty("contentId").GetGuid());
        Assert.Equal(Png, await c.GetByteArrayAsync($"/api/v1/screen-contents/{contentId}/data"));
        // A target outside the known values is rejected with 400 rather than answered with an
        // empty list.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync("/api/v1/screen-contents/playlist?target=duvar")).StatusCode);
    }

    [Fact]
    public async Task ai_settings_keep_the_model_and_monthly_cap()
    {
        var c = await app.LoginAdminAsync();
        // The save response must already echo the cap before the separate read confirms that both
        // values persisted.
        var saved = await Ok(await c.PutAsJsonAsync("/api/v1/ai/settings", new { model = "claude-sonnet-5-5", monthlyCapUsd = 25m }));
        Assert.Equal(25m, saved.GetProperty("monthlyCapUsd").GetDecimal());
        var read = await Ok(await c.GetAsync("/api/v1/ai/settings"));
        Assert.Equal("claude-sonnet-5-5", read.GetProperty("model").GetString());
        Assert.Equal(25m, read.GetProperty("monthlyCapUsd").GetDecimal());
    }
}
