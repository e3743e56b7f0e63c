/*
 * Drives the access endpoints of a single-tenant PellenexApp over HTTP. Each test class gets its
 * own PellenexApp through IClassFixture, shared by all tests in that class, so users, devices and
 * terminals that one test creates stay visible to the others there. Tests start from the seeded
 * Admin, via LoginAdminAsync or the public user list with PellenexApp.AdminPin, and create staff
 * through /users/management. They then sign in by PIN, by remember token or through a paired
 * device, and check status codes and returned tokens. SignInRuleTests also decodes the JWT payload
 * to check the claims each kind of login carries.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Pellenex.Tests.Api;

/// <summary>Step-up, own PIN, staff users, device pairing and login, POS terminal claim.</summary>
public class AccessTests(PellenexApp app) : IClassFixture<PellenexApp>
{
    /// <summary>
    /// Creates a new client per token, so the bearer header never lands on the app's other clients.
    /// </summary>
    private HttpClient WithToken(string token)
    {
        var c = app.CreateClient();
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return c;
    }

    /// <summary>
    /// Reads the body as text first, so the assertion message carries both status code and body. An
    /// empty body gives a default JsonElement, which throws if a property is read from it.
    /// </summary>
    private static async Task<JsonElement> OkJson(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// A null deviceId is sent as an empty string, so pin-verify always gets the field.
    /// </summary>
    private async Task<JsonElement> PinLoginAsync(Guid userId, string pin, string? deviceId = null) =>
        await OkJson(await app.CreateClient().PostAsJsonAsync($"/api/v1/auth/users/{userId}/pin-verify", new { pin, deviceId = deviceId ?? "" }));

    /// <summary>
    /// Creates a user through the given admin client, with fullName derived from the username and
    /// stock entry off, and returns the new user's id.
    /// </summary>
    private static async Task<Guid> CreateUserAsync(HttpClient admin, string username, string role, string pin) =>
        (await OkJson(await admin.PostAsJsonAsync("/api/v1/users/management",
            new { fullName = username + " Kullanıcı", username, role, pin, canEnterStock = false }))).GetProperty("id").GetGuid();

    [Fact]
    public async Task Step_up_and_own_pin_change_issue_fresh_tokens_and_the_new_pin_logs_in()
    {
        var admin = await app.LoginAdminAsync();
        // Step-up with the admin's own PIN must return a new token.
        var stepUp = await OkJson(await admin.PostAsJsonAsync("/api/v1/auth/step-up", new { pin = PellenexApp.AdminPin }));
        Assert.False(string.IsNullOrEmpty(stepUp.GetProperty("token").GetString()));
        // A wrong PIN on step-up gives 400, not 401, and the admin client still works for the user
        // creation that follows.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/auth/step-up", new { pin = "9999" })).StatusCode);

        var userId = await CreateUserAsync(admin, "pinuser", "Cashier", "2468");
        var cashier = WithToken((await PinLoginAsync(userId, "2468")).GetProperty("token").GetString()!);
        // A wrong current PIN gives 400 and leaves the PIN unchanged, since 2468 is still accepted
        // as current on the next call.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await cashier.PostAsJsonAsync("/api/v1/auth/me/pin", new { currentPin = "1111", newPin = "8642" })).StatusCode);
        var changed = await OkJson(await cashier.PostAsJsonAsync("/api/v1/auth/me/pin", new { currentPin = "2468", newPin = "8642" }));
        Assert.False(string.IsNullOrEmpty(changed.GetProperty("token").GetString()));
        // After the change, the old PIN 2468 is refused at pin-verify with 400, while 8642 signs
        // in with the role unchanged.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await app.CreateClient().PostAsJsonAsync($"/api/v1/auth/users/{userId}/pin-verify", new { pin = "2468" })).StatusCode);
        Assert.Equal("Cashier", (await PinLoginAsync(userId, "8642")).GetProperty("user").GetProperty("role").GetString());
    }

    [Fact]
    public async Task Manager_creates_edits_resets_and_deactivates_a_staff_user()
    {
        var admin = await app.LoginAdminAsync();
        var id = await CreateUserAsync(admin, "garson1", "Waiter", "1357");
        var waiter = WithToken((await PinLoginAsync(id, "1357")).GetProperty("token").GetString()!);
        // A signed-in Waiter is authenticated but lacks the role, so the answer is 403 rather than
        // 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await waiter.GetAsync("/api/v1/users/management")).StatusCode);

        // Changes both name and role (Waiter to Cashier) while keeping the account active; the PUT
        // body carries no PIN.
        await OkJson(await admin.PutAsJsonAsync($"/api/v1/users/management/{id}",
            new { fullName = "Garson Bir", username = "garson1", role = "Cashier", isActive = true }));
        await OkJson(await admin.PostAsJsonAsync($"/api/v1/users/management/{id}/reset-pin", new { pin = "9753" }));
        // Logging in with the reset PIN returns role Cashier, which shows that both the edit and
        // the reset took effect.
        Assert.Equal("Cashier", (await PinLoginAsync(id, "9753")).GetProperty("user").GetProperty("role").GetString());

        // The same body with isActive false deactivates the user, who still appears in the list
        // with the new name.
        await OkJson(await admin.PutAsJsonAsync($"/api/v1/users/management/{id}",
            new { fullName = "Garson Bir", username = "garson1", role = "Cashier", isActive = false }));
        var list = await OkJson(await admin.GetAsync("/api/v1/users/management"));
        var row = list.EnumerateArray().Single(u => u.GetProperty("id").GetGuid() == id);
        Assert.False(row.GetProperty("isActive").GetBoolean());
        Assert.Equal("Garson Bir", row.GetProperty("fullName").GetString());
        // The waiter token issued before the edits is refused with 401 once the account is
        // inactive.
        Assert.Equal(HttpStatusCode.Unauthorized, (await waiter.GetAsync("/api/v1/pos/terminals/current")).StatusCode);
        // A deactivated user cannot sign in by PIN; only a non-success status is checked.
        Assert.False((await app.CreateClient().PostAsJsonAsync($"/api/v1/auth/users/{id}/pin-verify", new { pin = "9753" })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Device_pairs_by_code_gets_a_token_and_staff_log_in_on_it()
    {
        var admin = await app.LoginAdminAsync();
        var managerId = await CreateUserAsync(admin, "mudur1", "Manager", "3579");
        // The admin requests the pairing code, while pairing and the device-token calls below go
        // through a client with no token.
        var qr = await OkJson(await admin.PostAsJsonAsync("/api/v1/devices/pairing-codes", new { kind = "Tablet", deviceName = "Salon Tablet" }));
        var code = qr.GetProperty("code").GetString();
        var anon = app.CreateClient();
        var paired = await OkJson(await anon.PostAsJsonAsync("/api/v1/devices/pair",
            new { code, deviceName = "Salon Tablet", platform = "android", appVersion = "1.0.0" }));
        // Using the same code a second time must fail, so a code pairs only one device.
        Assert.False(
            (await anon.PostAsJsonAsync("/api/v1/devices/pair", new { code, deviceName = "X", platform = "android", appVersion = "1" })).IsSuccessStatusCode);
        var deviceId = paired.GetProperty("deviceId").GetGuid();
        var tokenBody = await OkJson(await anon.PostAsJsonAsync("/api/v1/devices/token",
            new { deviceId, deviceSecret = paired.GetProperty("deviceSecret").GetString() }));
        // The secret from pairing gets a device token; a wrong secret gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await anon.PostAsJsonAsync("/api/v1/devices/token", new { deviceId, deviceSecret = "yanlis" })).StatusCode);

        var device = WithToken(tokenBody.GetProperty("deviceToken").GetString()!);
        // A device token alone carries no staff role, so user management answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await device.GetAsync("/api/v1/users/management")).StatusCode);
        // This user is created after pairing but is still listed by the device below, so the
        // device's user list is not fixed at pairing time.
        var waiterId = await CreateUserAsync(admin, "garson7", "Waiter", "2468");
        var users = await OkJson(await device.GetAsync("/api/v1/devices/me/users"));
        Assert.Contains(users.EnumerateArray(), u => u.GetProperty("id").GetGuid() == managerId);
        Assert.Contains(users.EnumerateArray(), u => u.GetProperty("id").GetGuid() == waiterId);
        Assert.Contains(users.EnumerateArray(), u => u.GetProperty("role").GetString() == "Admin");
        // PIN login on the device returns a staff token with the chosen user's role.
        var login = await OkJson(await device.PostAsJsonAsync("/api/v1/devices/me/login", new { userId = managerId, pin = "3579" }));
        Assert.Equal("Manager", login.GetProperty("user").GetProperty("role").GetString());
        var listed = await OkJson(await admin.GetAsync("/api/v1/devices"));
        Assert.Contains(listed.EnumerateArray(), d => d.GetProperty("id").GetGuid() == deviceId);

        // The manager on the tablet takes over a colleague's unsent draft; the takeover is on record.
        var manager = WithToken(login.GetProperty("token").GetString()!);
        // The body names only the previous owner; the reply's toUserId must be the manager whose
        // token made the call.
        var takeover = await OkJson(await manager.PostAsJsonAsync("/api/v1/devices/me/draft-takeovers",
            new { fromUserId = waiterId, tableId = (Guid?)null, localDraftId = "taslak-7", itemCount = 3, reason = "Vardiya değişimi" }));
        Assert.Equal(managerId, takeover.GetProperty("toUserId").GetGuid());
        // The takeover shows up for the admin under the same local draft id.
        var record = await OkJson(await admin.GetAsync("/api/v1/draft-takeovers"));
        Assert.Contains(record.EnumerateArray(), t => t.GetProperty("localDraftId").GetString() == "taslak-7");
    }

    [Fact]
    public async Task A_manager_claims_and_renames_another_device_s_terminal()
    {
        // Anonymous user list; Single requires exactly one Admin in this class's database.
        var users = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/v1/auth/users");
        var adminId = users.EnumerateArray().Single(u => u.GetProperty("role").GetString() == "Admin").GetProperty("id").GetGuid();
        // Logging in with a deviceId gives a session tied to a POS terminal, and /current returns
        // that terminal's id.
        var first = WithToken((await PinLoginAsync(adminId, PellenexApp.AdminPin, "pos-device-A1")).GetProperty("token").GetString()!);
        var current = await OkJson(await first.GetAsync("/api/v1/pos/terminals/current"));
        var terminalId = current.GetProperty("terminalId").GetGuid();
        // The terminal is renamed before the claim, so its name can be checked after it moves to
        // another device.
        await OkJson(await first.PutAsJsonAsync($"/api/v1/pos/terminals/{terminalId}/name", new { name = "Bar Kasası" }));

        var second = WithToken((await PinLoginAsync(adminId, PellenexApp.AdminPin, "pos-device-B2")).GetProperty("token").GetString()!);
        // The second device must see the first device's terminal as claimable.
        var claimable = await OkJson(await second.GetAsync("/api/v1/pos/terminals/claimable?deviceId=pos-device-B2"));
        Assert.Contains(claimable.EnumerateArray(), t => t.GetProperty("id").GetGuid() == terminalId);
        // The claim passes the new deviceId and a device name, and the reply must name the same
        // terminal.
        var claimed = await OkJson(await second.PostAsJsonAsync($"/api/v1/pos/terminals/{terminalId}/claim",
            new { deviceId = "pos-device-B2", deviceName = "Arka Kasa" }));
        Assert.Equal(terminalId, claimed.GetProperty("terminalId").GetGuid());

        // A fresh login from B2 lands on the claimed terminal, whose name is still Bar Kasası, not
        // the Arka Kasa sent as deviceName with the claim.
        var again = WithToken((await PinLoginAsync(adminId, PellenexApp.AdminPin, "pos-device-B2")).GetProperty("token").GetString()!);
        var now = await OkJson(await again.GetAsync("/api/v1/pos/terminals/current"));
        Assert.Equal(terminalId, now.GetProperty("terminalId").GetGuid());
        Assert.Equal("Bar Kasası", now.GetProperty("name").GetString());
    }
}

/// <summary>Own PIN on a fresh database, where the seeded Admin is the only other manager.</summary>
public class StaffRoleTests(PellenexApp app) : IClassFixture<PellenexApp>
{
    /// <summary>
    /// The seeded Admin creates a Manager and demotes them to Cashier; the update must succeed and
    /// the list must show the new role.
    /// </summary>
    [Fact]
    public async Task Admin_demotes_the_only_manager_while_the_admin_remains()
    {
        var admin = await app.LoginAdminAsync();
        // The create response is not checked for success; if the call failed, reading id from its
        // body throws.
        var created = await admin.PostAsJsonAsync("/api/v1/users/management",
            new { fullName = "Tek Müdür", username = "tekmudur", role = "Manager", pin = "5791", canEnterStock = false });
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        var r = await admin.PutAsJsonAsync($"/api/v1/users/management/{id}", new { fullName = "Tek Müdür", username = "tekmudur", role = "Cashier", isActive = true });
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        var list = await admin.GetFromJsonAsync<JsonElement>("/api/v1/users/management");
        Assert.Equal("Cashier", list.EnumerateArray().Single(u => u.GetProperty("id").GetGuid() == id).GetProperty("role").GetString());
    }
}

/// <summary>PIN lockout and unlock, remember tokens, claims of step-up and device logins.</summary>
public class SignInRuleTests(PellenexApp app) : IClassFixture<PellenexApp>
{
    /// <summary>
    /// Same helper as in AccessTests: a new client carrying only the bearer token.
    /// </summary>
    private HttpClient WithToken(string token)
    {
        var c = app.CreateClient();
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return c;
    }

    /// <summary>
    /// Decodes a JWT payload without checking its signature. It takes the middle segment, turns
    /// base64url into base64 by swapping '-' for '+' and '_' for '/', and pads with (4 - length %
    /// 4) % 4 '=' signs, so a 10-character segment gets 2 and a 12-character one gets 0.
    /// </summary>
    private static JsonElement Claims(string jwt)
    {
        var p = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
        return JsonDocument.Parse(Convert.FromBase64String(p + new string('=', (4 - p.Length % 4) % 4))).RootElement;
    }

    /// <summary>
    /// By default it sends an empty deviceId and rememberMe false.
    /// </summary>
    private async Task<HttpResponseMessage> VerifyAsync(Guid id, string pin, string deviceId = "", bool rememberMe = false) =>
        await app.CreateClient().PostAsJsonAsync($"/api/v1/auth/users/{id}/pin-verify", new { pin, deviceId, rememberMe });

    [Fact]
    public async Task Lockout_unlock_remember_rotation_and_revoke_step_up_claims_pin_rules_and_a_revoked_device_s_user_token()
    {
        var admin = await app.LoginAdminAsync();
        var id = (await (await admin.PostAsJsonAsync("/api/v1/users/management",
            new { fullName = "Kasa Bir", username = "kasa1", role = "Cashier", pin = "2468" })).OkJson()).GetProperty("id").GetGuid();
        // Five wrong PINs in a row, each answered with 400.
        for (var i = 0; i < 5; i++)
        {
            var w = await VerifyAsync(id, "1111");
            Assert.Equal(HttpStatusCode.BadRequest, w.StatusCode);
        }
        // The sixth attempt is refused with 429 even though the PIN is right, and the message
        // names a 5-minute wait ("5 dakika").
        var locked = await VerifyAsync(id, "2468");
        Assert.Equal(HttpStatusCode.TooManyRequests, locked.StatusCode);
        Assert.Contains("5 dakika", await locked.Content.ReadAsStringAsync());
        // The admin's unlock returns 204, and the correct PIN works again straight away.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync($"/api/v1/users/management/{id}/unlock-pin", null)).StatusCode);
        // With rememberMe and a deviceId, the reply also holds a remember token, and the access
        // token carries role Cashier and a terminal_id claim.
        var ok = await (await VerifyAsync(id, "2468", "r1-till-dev", rememberMe: true)).OkJson();
        var remember = ok.GetProperty("rememberToken").GetString()!;
        var c = Claims(ok.GetProperty("token").GetString()!);
        Assert.Equal("Cashier", c.GetProperty("role").GetString());
        Assert.True(c.TryGetProperty("terminal_id", out _));

        // Remember-login returns a different remember token, plus an access token whose rotated
        // claim is the string "true".
        var r1 = await (await app.CreateClient().PostAsJsonAsync("/api/v1/auth/remember-login", new { token = remember, deviceId = "r1-till-dev" })).OkJson();
        var remember2 = r1.GetProperty("rememberToken").GetString()!;
        Assert.NotEqual(remember, remember2);
        Assert.Equal("true", Claims(r1.GetProperty("token").GetString()!).GetProperty("rotated").GetString());
        // The rotated token is refused when used from another deviceId, so a remember token only
        // works with the device it was issued for.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().PostAsJsonAsync("/api/v1/auth/remember-login", new { token = remember2, deviceId = "other" })).StatusCode);

        // Step-up from the remember-login session keeps the terminal_id and branch_id claims of
        // the first login.
        var cashier = WithToken(r1.GetProperty("token").GetString()!);
        var up = await (await cashier.PostAsJsonAsync("/api/v1/auth/step-up", new { pin = "2468" })).OkJson();
        var upc = Claims(up.GetProperty("token").GetString()!);
        Assert.Equal(c.GetProperty("terminal_id").GetString(), upc.GetProperty("terminal_id").GetString());
        Assert.Equal(c.GetProperty("branch_id").GetString(), upc.GetProperty("branch_id").GetString());

        // PIN rules: a PIN with a non-digit is refused with the 4-8 digit message, and the new PIN
        // may not equal the current one.
        var bad = await cashier.PostAsJsonAsync("/api/v1/auth/me/pin", new { currentPin = "2468", newPin = "12a4" });
        Assert.Contains("PIN 4-8 haneli", await bad.Content.ReadAsStringAsync());
        var same = await cashier.PostAsJsonAsync("/api/v1/auth/me/pin", new { currentPin = "2468", newPin = "2468" });
        Assert.Contains("aynı olamaz", await same.Content.ReadAsStringAsync());
        // After a successful change, the previous access token gets 401 and the token from the
        // change works. remember2 is now refused even from its own device.
        var ch = await (await cashier.PostAsJsonAsync("/api/v1/auth/me/pin", new { currentPin = "2468", newPin = "1357" })).OkJson();
        Assert.Equal(HttpStatusCode.Unauthorized, (await cashier.GetAsync("/api/v1/pos/terminals/current")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await WithToken(ch.GetProperty("token").GetString()!).GetAsync("/api/v1/pos/terminals/current")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().PostAsJsonAsync("/api/v1/auth/remember-login", new { token = remember2, deviceId = "r1-till-dev" })).StatusCode);

        // A new remember token from r2-till-dev is revoked by the user with 204 and is refused
        // afterwards.
        var ok2 = await (await VerifyAsync(id, "1357", "r2-till-dev", rememberMe: true)).OkJson();
        var rem3 = ok2.GetProperty("rememberToken").GetString()!;
        Assert.Equal(HttpStatusCode.NoContent, (await app.CreateClient().PostAsJsonAsync("/api/v1/auth/remember/revoke", new { token = rem3, deviceId = "r2-till-dev" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().PostAsJsonAsync("/api/v1/auth/remember-login", new { token = rem3, deviceId = "r2-till-dev" })).StatusCode);
        // One more remember token, from r3-till-dev. The admin's bulk revoke must report exactly 1
        // revoked token, after which this token is refused too.
        var ok3 = await (await VerifyAsync(id, "1357", "r3-till-dev", rememberMe: true)).OkJson();
        var del = await (await admin.DeleteAsync($"/api/v1/users/management/{id}/remember-tokens")).OkJson();
        Assert.Equal(1, del.GetProperty("revoked").GetInt32());
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().PostAsJsonAsync("/api/v1/auth/remember-login", new { token = ok3.GetProperty("rememberToken").GetString(), deviceId = "r3-till-dev" })).StatusCode);

        // Pairs a device again, here on the single-tenant app without any X-Tenant header; the
        // device login's token must carry its device_id and the user's role.
        var qr = await (await admin.PostAsJsonAsync("/api/v1/devices/pairing-codes", new { kind = "Tablet", deviceName = "T" })).OkJson();
        var paired = await (await app.CreateClient().PostAsJsonAsync("/api/v1/devices/pair", new { code = qr.GetProperty("code").GetString(), deviceName = "T", platform = "android", appVersion = "1" })).OkJson();
        var deviceId = paired.GetProperty("deviceId").GetGuid();
        var dt = await (await app.CreateClient().PostAsJsonAsync("/api/v1/devices/token", new { deviceId, deviceSecret = paired.GetProperty("deviceSecret").GetString() })).OkJson();
        var device = WithToken(dt.GetProperty("deviceToken").GetString()!);
        var dl = await (await device.PostAsJsonAsync("/api/v1/devices/me/login", new { userId = id, pin = "1357" })).OkJson();
        var dc = Claims(dl.GetProperty("token").GetString()!);
        Assert.Equal(deviceId.ToString(), dc.GetProperty("device_id").GetString());
        Assert.Equal("Cashier", dc.GetProperty("role").GetString());
        var du = WithToken(dl.GetProperty("token").GetString()!);
        // The device user's token is accepted but has no POS terminal, so /current answers 404,
        // not 401.
        Assert.Equal(HttpStatusCode.NotFound, (await du.GetAsync("/api/v1/pos/terminals/current")).StatusCode);
        // A step-up and an own-PIN change on the device's session stay bound to the device.
        var dup = await (await du.PostAsJsonAsync("/api/v1/auth/step-up", new { pin = "1357" })).OkJson();
        Assert.Equal(deviceId.ToString(), Claims(dup.GetProperty("token").GetString()!).GetProperty("device_id").GetString());
        var dpc = await (await WithToken(dup.GetProperty("token").GetString()!).PostAsJsonAsync("/api/v1/auth/me/pin", new { currentPin = "1357", newPin = "8642" })).OkJson();
        Assert.Equal(deviceId.ToString(), Claims(dpc.GetProperty("token").GetString()!).GetProperty("device_id").GetString());
        // Once the admin revokes the device, both the device user's token and the token issued by
        // the PIN change on it answer 401.
        await (await admin.PostAsJsonAsync($"/api/v1/devices/{deviceId}/revoke", new { reason = "kayıp" })).OkJson();
        Assert.Equal(HttpStatusCode.Unauthorized, (await du.GetAsync("/api/v1/pos/terminals/current")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await WithToken(dpc.GetProperty("token").GetString()!).GetAsync("/api/v1/pos/terminals/current")).StatusCode);
    }
}
