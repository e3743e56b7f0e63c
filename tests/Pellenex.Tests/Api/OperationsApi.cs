using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Pellenex.Tests.Api;

/// <summary>Small client steps the operations tests share: login on a till, a product, reading a success body.</summary>
internal static class OperationsApi
{
    public const string TaxId = "00000000-0000-0000-0000-000000000203";

    public static async Task<JsonElement> OkJson(this HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{r.RequestMessage?.RequestUri} {(int)r.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    /// <summary>Starts the trial of a module once per app.</summary>
    public static async Task EnsureTrialAsync(this PellenexApp app, string module)
    {
        var client = app.CreateClient();
        var license = await client.GetFromJsonAsync<JsonElement>("/api/v1/license");
        if (!license.GetProperty("isValid").GetBoolean()) await app.StartTrialAsync(client, module);
    }

    /// <summary>Logs a user in by PIN on a till device, so the token carries its terminal.</summary>
    public static async Task<HttpClient> LoginAsync(this PellenexApp app, string deviceId, string? role = "Admin", string pin = PellenexApp.AdminPin, Guid? userId = null)
    {
        var client = app.CreateClient();
        userId ??= (await client.GetFromJsonAsync<JsonElement>("/api/v1/auth/users")).EnumerateArray()
            .First(u => u.GetProperty("role").GetString() == role).GetProperty("id").GetGuid();
        var body = await (await client.PostAsJsonAsync($"/api/v1/auth/users/{userId}/pin-verify", new { pin, deviceId })).OkJson();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", body.GetProperty("token").GetString());
        return client;
    }

    /// <summary>Creates an active product with the seeded unit and VAT; returns its id and unit id.</summary>
    public static async Task<(Guid Id, Guid UnitId)> CreateProductAsync(this HttpClient admin, string name, decimal price, decimal stock = 0m)
    {
        var units = await (await admin.GetAsync("/api/v1/catalog/units")).OkJson();
        var unitId = units.EnumerateArray().First().GetProperty("id").GetGuid();
        var sku = "SKU-" + Guid.NewGuid().ToString("N")[..8];
        var body = await (await admin.PostAsJsonAsync("/api/v1/catalog/products", new
        {
            name, sku, description = (string?)null, categoryId = (Guid?)null, unitId, taxId = TaxId, isActive = true,
            price, stockQuantity = stock, barcodes = Array.Empty<string>(),
        })).OkJson();
        return (body.GetProperty("id").GetGuid(), unitId);
    }

    public static string Today => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Europe/Istanbul")).ToString("yyyy-MM-dd");
}
