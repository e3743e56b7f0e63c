/*
 * Checks the persistence layer against a real PostgreSQL database reached through the shared
 * PellenexApp fixture. One test provisions a throwaway database twice, expecting every embedded
 * migration script on the first run and none on the second, then drops it. The others write a
 * sale, its line and its payment in one tenant transaction and read them back in a second, or
 * update a sale and compare RowVersion across the two transactions. InTenantAsync supplies each
 * transaction, so no write is visible to a read through leftover objects in the same scope.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Pellenex.Persistence.Migrations;
using Pellenex.Tests.Api;
using Xunit;

namespace Pellenex.Tests.Persistence;

/// <summary>Issue 5: the schema migrates a fresh database, and the repositories the program registers write and read it.</summary>
public class PersistenceTests(PellenexApp app) : IClassFixture<PellenexApp>
{
    /// <summary>
    /// Fixed ids shared by every sale and item these tests insert; the read test compares the
    /// warehouse id back.
    /// </summary>
    private static readonly Guid Branch = Guid.Parse("00000000-0000-0000-0000-000000000401");
    private static readonly Guid Warehouse = Guid.Parse("00000000-0000-0000-0000-000000000301");
    private static readonly Guid Tax = Guid.Parse("00000000-0000-0000-0000-000000000203");

    /// <summary>Runs work in the tenant's scope inside one UoW transaction, as background work does.</summary>
    private async Task InTenantAsync(Func<IServiceProvider, Task> work)
    {
        // Waits for the startup migration outcome, so the tenant registry and the schema are ready
        // before any query.
        await app.Services.GetRequiredService<Pellenex.Api.Bootstrap.MigrationStartupState>().WaitForOutcomeAsync(CancellationToken.None);
        // Single throws unless exactly one tenant is registered.
        var code = app.Services.GetRequiredService<ITenantRegistry>().All.Single().Code;
        // The tenant scope is held open by the using until all the work below has finished.
        using var _ = app.Services.GetRequiredService<IBackgroundTenantScope>().Begin(code);
        await using var scope = app.Services.CreateAsyncScope();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        await uow.BeginAsync();
        await work(scope.ServiceProvider);
        // Commit is reached only when work completes without throwing.
        await uow.CommitAsync();
    }

    [Fact]
    public async Task A_fresh_database_migrates_through_the_provisioner_and_a_second_run_applies_nothing()
    {
        // A fresh name per run (prefix plus the first 12 hex digits of a GUID) keeps parallel or
        // repeated runs from colliding.
        var target = new NpgsqlConnectionStringBuilder(app.ConnectionString) { Database = "pellenex_test_" + Guid.NewGuid().ToString("N")[..12] };
        try
        {
            await using var scope = app.Services.CreateAsyncScope();
            var provisioner = scope.ServiceProvider.GetRequiredService<TenantProvisioner>();
            var first = await provisioner.EnsureTenantDatabaseAsync(target.ConnectionString);
            Assert.True(first.Success, first.Error);
            // Counts the embedded .sql scripts under the migrations namespace; the first run must
            // apply each one.
            var scripts = typeof(MigrationRunner).Assembly.GetManifestResourceNames().Count(n => n.StartsWith("Pellenex.Persistence.Migrations.") && n.EndsWith(".sql"));
            Assert.Equal(scripts, first.ScriptsApplied.Count);

            var second = await provisioner.EnsureTenantDatabaseAsync(target.ConnectionString);
            Assert.True(second.Success, second.Error);
            Assert.Empty(second.ScriptsApplied);
            await using var conn = new NpgsqlConnection(target.ConnectionString);
            // Provisioning must leave exactly one node identity row with a node_id set.
            Assert.Equal(1, await conn.ExecuteScalarAsync<int>("SELECT count(*)::int FROM sync_node_identity WHERE node_id IS NOT NULL"));
        }
        finally
        {
            // Connects to the postgres database, since the target cannot be dropped over its own
            // connection; the finally runs even when provisioning fails, and IF EXISTS covers a
            // database never created.
            await using var admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(app.ConnectionString) { Database = "postgres" }.ConnectionString);
            await admin.ExecuteAsync($"DROP DATABASE IF EXISTS {target.Database} WITH (FORCE)");
        }
    }

    /// <summary>
    /// Each call gets a random number, so GetByNumberAsync finds only this sale; totals agree: 100
    /// + 20 = 120, fully paid.
    /// </summary>
    private static Sale NewSale() => new()
    {
        BranchId = Branch, WarehouseId = Warehouse, Number = "S-" + Guid.NewGuid().ToString("N")[..8], Status = SaleStatus.Open,
        CashierId = Guid.NewGuid(), Currency = "TRY", OpenedAtUtc = new DateTime(2026, 3, 1, 9, 30, 0, DateTimeKind.Utc),
        SubTotal = 100m, TaxTotal = 20m, GrandTotal = 120m, PaidTotal = 120m,
    };

    [Fact]
    public async Task A_sale_with_its_item_and_payment_reads_back_through_the_repositories()
    {
        var sale = NewSale();
        await InTenantAsync(async sp =>
        {
            await sp.GetRequiredService<ISaleRepository>().InsertAsync(sale);
            await sp.GetRequiredService<ISaleItemRepository>().InsertAsync(new SaleItem
            {
                SaleId = sale.Id, LineNumber = 1, ProductId = Guid.NewGuid(), ProductNameSnapshot = "Çay", TaxId = Tax,
                Quantity = 2m, UnitPrice = 60m, TaxRate = 0.20m, TaxInclusive = true, TaxAmount = 20m, LineTotal = 120m, SeatNo = 2,
            });
            await sp.GetRequiredService<IPaymentRepository>().InsertAsync(new Payment
            {
                SaleId = sale.Id, Method = PaymentMethod.Card, Amount = 120m, Currency = "TRY", ReceivedAtUtc = DateTime.UtcNow,
            });
        });

        // A second transaction, so the values come back from the database.
        await InTenantAsync(async sp =>
        {
            var read = await sp.GetRequiredService<ISaleRepository>().GetByNumberAsync(sale.Number!);
            Assert.NotNull(read);
            Assert.Equal((sale.Id, SaleStatus.Open, 120m, Warehouse), (read.Id, read.Status, read.GrandTotal, read.WarehouseId));
            // The fixed UTC opening time must round-trip unchanged.
            Assert.Equal(sale.OpenedAtUtc, read.OpenedAtUtc);
            var item = Assert.Single(await sp.GetRequiredService<ISaleItemRepository>().ListBySaleAsync(sale.Id));
            // SeatNo is cast to short? so the expected tuple's type matches the item's.
            Assert.Equal(("Çay", 2m, 120m, (short?)2), (item.ProductNameSnapshot, item.Quantity, item.LineTotal, item.SeatNo));
            var payment = Assert.Single(await sp.GetRequiredService<IPaymentRepository>().ListBySaleAsync(sale.Id));
            Assert.Equal((PaymentMethod.Card, 120m), (payment.Method, payment.Amount));
        });
    }

    [Fact]
    public async Task The_row_version_trigger_stamps_an_update()
    {
        var sale = NewSale();
        long before = 0;
        await InTenantAsync(async sp =>
        {
            var sales = sp.GetRequiredService<ISaleRepository>();
            await sales.InsertAsync(sale);
            // Read inside the insert's transaction, so before holds the value stamped at insert.
            before = (await sales.GetByIdAsync(sale.Id))!.RowVersion;
            sale.Status = SaleStatus.Paid;
            await sales.UpdateAsync(sale);
        });
        await InTenantAsync(async sp =>
        {
            var read = (await sp.GetRequiredService<ISaleRepository>().GetByIdAsync(sale.Id))!;
            Assert.True(before > 0);
            // The trigger must raise RowVersion strictly on update; the message shows both values
            // on failure.
            Assert.True(read.RowVersion > before, $"{read.RowVersion} <= {before}");
            Assert.Equal(SaleStatus.Paid, read.Status);
        });
    }
}
