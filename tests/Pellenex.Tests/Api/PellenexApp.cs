using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using Pellenex.Application.Abstractions;
using Pellenex.Infrastructure.Licensing;
using Xunit;

namespace Pellenex.Tests.Api;

/// <summary>
/// The program as Program.cs joins it, against a fresh PostgreSQL database. The licence service is the
/// real one, with its trial kept in a temporary folder instead of the machine-wide slot.
/// </summary>
public class PellenexApp : WebApplicationFactory<Program>, IAsyncLifetime
{
    public const string AdminPin = "4826";
    private const string Server = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    private readonly string _database = "pellenex_test_" + Guid.NewGuid().ToString("N")[..12];
    private readonly string _dataDir = Directory.CreateTempSubdirectory("pellenex-test").FullName;

    public string ConnectionString => $"{Server};Database={_database}";

    protected virtual void ConfigureServices(IServiceCollection services)
    {
        services.RemoveAll<ILicenseService>();
        services.AddSingleton<ILicenseService>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<LicenseService>>();
            var trial = new TrialStore([new FileTrialSlot(Path.Combine(_dataDir, "runtime.dat"))], TrialStore.DefaultDuration, logger);
            return new LicenseService(new LicenseOptions { FilePath = Path.Combine(_dataDir, "license.lic") },
                sp.GetRequiredService<IMachineFingerprintProvider>(), logger, null, 1, trial: trial);
        });
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        builder.UseSetting("Tenant:LocalConnectionString", ConnectionString);
        builder.UseSetting("Bootstrap:Admin:Pin", AdminPin);
        builder.UseSetting("Backup:OutputDir", Path.Combine(_dataDir, "backups"));
        builder.UseSetting("Backup:RestoreDir", Path.Combine(_dataDir, "restore"));
        builder.ConfigureServices(ConfigureServices);
    }

    public virtual async Task InitializeAsync()
    {
        await using var conn = new NpgsqlConnection(Server + ";Database=postgres");
        await conn.OpenAsync();
        await new NpgsqlCommand($"CREATE DATABASE {_database}", conn).ExecuteNonQueryAsync();
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await using var conn = new NpgsqlConnection(Server + ";Database=postgres");
        await conn.OpenAsync();
        await new NpgsqlCommand($"DROP DATABASE IF EXISTS {_database} WITH (FORCE)", conn).ExecuteNonQueryAsync();
        Directory.Delete(_dataDir, recursive: true);
    }

    /// <summary>Starts the 14-day trial for a module, as the licence screen does.</summary>
    public async Task StartTrialAsync(HttpClient client, string module)
    {
        var r = await client.PostAsJsonAsync("/api/v1/license/trial", new { module });
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
    }

    /// <summary>Logs the seeded Admin in by PIN and returns a client that carries the token.</summary>
    public async Task<HttpClient> LoginAdminAsync()
    {
        var client = CreateClient();
        var users = await client.GetFromJsonAsync<JsonElement>("/api/v1/auth/users");
        var adminId = users.EnumerateArray().Single(u => u.GetProperty("role").GetString() == "Admin").GetProperty("id").GetGuid();
        var login = await client.PostAsJsonAsync($"/api/v1/auth/users/{adminId}/pin-verify", new { pin = AdminPin });
        var body = await login.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(login.IsSuccessStatusCode, body.ToString());
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", body.GetProperty("token").GetString());
        return client;
    }
}

/// <summary>
/// Test-only licence that grants every module, for jobs whose module no trial grants. The product
/// never holds such a licence: its verifier refuses every key.
/// </summary>
public sealed class GrantAllLicense : ILicenseService
{
    public PackageMode Mode => default;
    public bool IsValid => true;
    public string? InvalidReason => null;
    public string? Customer => "Test";
    public string MachineCode => "TEST";
    public int? MajorVersion => 1;
    public string AppVersion => "1.0.0";
    public int AppMajorVersion => 1;
    public IReadOnlySet<LicenseModule> Modules { get; } = Enum.GetValues<LicenseModule>().ToHashSet();
    public bool HasModule(LicenseModule module) => true;
    public void Reload() { }
    public LicenseActivationResult Activate(string token) => new(false, "Test lisansı.");
}

/// <summary>The program with <see cref="GrantAllLicense"/> in place of the licence service.</summary>
public class LicensedApp : PellenexApp
{
    protected override void ConfigureServices(IServiceCollection services)
    {
        services.RemoveAll<ILicenseService>();
        services.AddSingleton<ILicenseService, GrantAllLicense>();
    }
}
