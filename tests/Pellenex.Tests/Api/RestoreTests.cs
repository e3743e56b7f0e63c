/*
 * Tests the backup-and-restore round trip over HTTP across two starts of the service. The first
 * app takes a backup, adds a product after it, uploads the backup and sees the restore queued as
 * Pending. RestartedApp keeps PellenexApp's host setup but points the tenant connection string and
 * restore folder at the first app's, so the second start finds both its data and the uploaded
 * file. The second app must report Succeeded, refuse tokens issued before the restore, and no
 * longer know the product added after the backup.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Pellenex.Api.Operations;
using Xunit;
using static Pellenex.Tests.Api.CatalogTests;

namespace Pellenex.Tests.Api;

/// <summary>The program started again on another app's database and restore folder, as the service comes back after a restore.</summary>
public class RestartedApp(string connectionString, string restoreDir) : PellenexApp
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The base setup runs first so these two settings replace any value it gave the same keys.
        base.ConfigureWebHost(builder);
        builder.UseSetting("Tenant:LocalConnectionString", connectionString);
        builder.UseSetting("Backup:RestoreDir", restoreDir);
    }
}

/// <summary>A backup taken, a product added after it, the backup uploaded and applied at the next start.</summary>
public class RestoreTests
{
    [Fact]
    public async Task restore_brings_back_the_backed_up_data_at_the_next_start()
    {
        var app = new PellenexApp();
        await app.InitializeAsync();
        RestartedApp? after = null;
        try
        {
            await app.EnsureTrialAsync("Bakkal");
            var admin = await app.LoginAdminAsync();
            var backup = await (await admin.PostAsync("/api/v1/admin/backup", null)).Content.ReadAsByteArrayAsync();
            // "869" followed by a ten-digit random number gives a 13-character barcode that
            // differs on each run, so the later lookup can only match this product.
            var barcode = "869" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
            await CreateProductAsync(admin, "Yedekten sonra", 10m, barcode);
            using var form = new MultipartFormDataContent { { new ByteArrayContent(backup), "file", "yedek.dump" } };
            var accepted = await admin.PostAsync("/api/v1/admin/restore", form);
            Assert.True(accepted.StatusCode == HttpStatusCode.Accepted, await accepted.Content.ReadAsStringAsync());
            Assert.Equal("Pending", (await Ok(await app.CreateClient().GetAsync("/api/v1/admin/restore/status"))).GetProperty("state").GetString());
            // The restore folder is read from the first app's options before it is disposed,
            // because its services cannot be used afterwards.
            var restoreDir = app.Services.GetRequiredService<IOptions<BackupOptions>>().Value.ResolveRestoreDir();
            await app.DisposeAsync();

            after = new RestartedApp(app.ConnectionString, restoreDir);
            await after.InitializeAsync();
            var status = await Ok(await after.CreateClient().GetAsync("/api/v1/admin/restore/status"));
            Assert.True(status.GetProperty("state").GetString() == "Succeeded", status.ToString());
            var stale = after.CreateClient();
            // The admin token issued before the restore is reused here, and the restored service
            // must answer it with Unauthorized.
            stale.DefaultRequestHeaders.Authorization = admin.DefaultRequestHeaders.Authorization;
            Assert.Equal(HttpStatusCode.Unauthorized, (await stale.GetAsync("/api/v1/catalog/units")).StatusCode);
            await after.EnsureTrialAsync("Bakkal");
            var again = await after.LoginAdminAsync();
            // A JSON null means no product has this barcode: the product was created after the
            // backup was taken, so the restore removed it.
            Assert.Equal(System.Text.Json.JsonValueKind.Null, (await Ok(await again.GetAsync($"/api/v1/catalog/products/by-barcode/{barcode}"))).ValueKind);
        }
        finally
        {
            if (after is not null) await ((IAsyncLifetime)after).DisposeAsync();
            await ((IAsyncLifetime)app).DisposeAsync();
        }
    }
}
