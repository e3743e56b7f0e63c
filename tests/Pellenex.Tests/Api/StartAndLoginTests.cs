/*
 * Exercises the program's first start over HTTP: a health probe that must report the database as
 * ok, then a trial start, the licence read back, a refused second trial and activation, and login
 * by PIN. Both tests use the one PellenexApp host that xUnit shares across this class, through its
 * StartTrialAsync and LoginAdminAsync helpers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Pellenex.Tests.Api;

/// <summary>The program starts on a fresh database, a trial opens it, staff log in by PIN.</summary>
public class StartAndLoginTests(PellenexApp app) : IClassFixture<PellenexApp>
{
    [Fact]
    public async Task Health_reports_the_migrated_database()
    {
        var r = await app.CreateClient().GetAsync("/health");
        var body = await r.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal("ok", body.GetProperty("database").GetString());
    }

    [Fact]
    public async Task Trial_then_pin_login_reads_a_protected_route_and_a_wrong_pin_is_refused()
    {
        var anonymous = app.CreateClient();
        await app.StartTrialAsync(anonymous, "Restoran");
        var license = await anonymous.GetFromJsonAsync<JsonElement>("/api/v1/license");
        Assert.True(license.GetProperty("isTrial").GetBoolean());
        // After one trial the licence must list exactly the started module, 14 days left, and no
        // further trial; the tuple compares all three at once, so a failure shows every value
        // together.
        Assert.Equal(("Restoran", 14, false), (Assert.Single(license.GetProperty("modules").EnumerateArray()).GetString(),
            license.GetProperty("trialDaysLeft").GetInt32(), license.GetProperty("canStartTrial").GetBoolean()));
        // A second trial with another module is refused with 400, in line with canStartTrial being
        // false just above.
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.PostAsJsonAsync("/api/v1/license/trial", new { module = "Bakkal" })).StatusCode);

        var users = await anonymous.GetFromJsonAsync<JsonElement>("/api/v1/auth/users");
        // Single asserts that the fresh database offers exactly one user at login, whose id the
        // PIN check then uses.
        var adminId = users.EnumerateArray().Single().GetProperty("id").GetGuid();
        // This PIN is expected to be wrong for that user; the refusal is a 400 with a message in
        // the body, not a 401.
        var wrong = await anonymous.PostAsJsonAsync($"/api/v1/auth/users/{adminId}/pin-verify", new { pin = "0000" });
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Contains("PIN hatalı", await wrong.Content.ReadAsStringAsync());

        // Before login the management route answers 401, so the later successful read proves the
        // admin login rather than an open route.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/v1/users/management")).StatusCode);
        var admin = await app.LoginAdminAsync();
        // A malformed activation token is refused, and the licence still reads as trial
        // afterwards, so a failed activation leaves the trial standing.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/license/activate", new { token = "anahtar.imza" })).StatusCode);
        Assert.True((await admin.GetFromJsonAsync<JsonElement>("/api/v1/license")).GetProperty("isTrial").GetBoolean());
        var list = await admin.GetFromJsonAsync<JsonElement>("/api/v1/users/management");
        Assert.Contains(list.EnumerateArray(), u => u.GetProperty("username").GetString() == "admin");
    }
}
