using Dapper;
using Microsoft.Extensions.Options;
using Pellenex.Api.Auth;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Application.Services.Identity;

namespace Pellenex.Api.Bootstrap;

/// <summary>
/// A fresh tenant gets what the code takes as given and no route creates: the default branch and warehouse
/// of PosSession, the standard VAT of ServiceChargeSync, the "adet" unit, a default price list, the OTHER
/// void/comp/waste reason, and its first Admin from the Bootstrap:Admin settings. The unit and price list have
/// fixed ids, as the branch and VAT have, so a branch's own rows are the ones its center's sync brings.
/// Run for each tenant at start (Program.cs) and for a tenant when it is provisioned (AdminTenantEndpoints).
/// </summary>
public static class FirstRunSeed
{
    public static async Task SeedAsync(IServiceProvider services, TenantRegistryEntry tenant)
    {
        var background = services.GetRequiredService<IBackgroundTenantScope>();
        var defaults = services.GetRequiredService<IOptions<PosSessionDefaults>>().Value;
        var configuration = services.GetRequiredService<IConfiguration>();
        using (background.Begin(tenant.Code))
        {
            await using var scope = services.CreateAsyncScope();
            var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, CancellationToken.None);
            await uow.Connection.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO branches (id, tenant_id, code, name, is_active, is_default, created_at_utc, updated_at_utc)
                VALUES (@BranchId, @TenantId, 'MERKEZ', 'Merkez', true, true, @Now, @Now) ON CONFLICT (id) DO NOTHING;
                INSERT INTO warehouses (id, tenant_id, branch_id, code, name, is_default, is_active, created_at_utc, updated_at_utc)
                VALUES (@WarehouseId, @TenantId, @BranchId, 'ANA', 'Ana Depo', true, true, @Now, @Now) ON CONFLICT (id) DO NOTHING;
                INSERT INTO taxes (id, tenant_id, name, code, rate, is_inclusive, created_at_utc, updated_at_utc)
                VALUES (@TaxId, @TenantId, 'KDV %20', 'KDV20', 0.20, true, @Now, @Now) ON CONFLICT (id) DO NOTHING;
                INSERT INTO units (id, tenant_id, code, name, decimals, allows_fractional, created_at_utc, updated_at_utc)
                SELECT @UnitId, @TenantId, 'adet', 'Adet', 0, false, @Now, @Now
                WHERE NOT EXISTS (SELECT 1 FROM units WHERE tenant_id = @TenantId AND code = 'adet');
                INSERT INTO price_lists (id, tenant_id, name, currency, is_default, is_active, created_at_utc, updated_at_utc)
                SELECT @PriceListId, @TenantId, 'Satış', 'TRY', true, true, @Now, @Now
                WHERE NOT EXISTS (SELECT 1 FROM price_lists WHERE tenant_id = @TenantId AND is_default);
                INSERT INTO adjustment_reasons (id, tenant_id, code, name, kind, requires_approval, sort_order, is_active, created_at_utc, updated_at_utc)
                SELECT gen_random_uuid(), @TenantId, 'OTHER', 'Diğer', k, false, 99, true, @Now, @Now FROM unnest(ARRAY['Void', 'Comp', 'Waste']) k
                WHERE NOT EXISTS (SELECT 1 FROM adjustment_reasons WHERE tenant_id = @TenantId);
                """,
                new
                {
                    defaults.BranchId, defaults.WarehouseId, tenant.TenantId, Now = DateTime.UtcNow,
                    TaxId = Pellenex.Application.Services.Sales.ServiceChargeSync.DefaultTaxId,
                    UnitId = Guid.Parse("00000000-0000-0000-0000-000000000501"), PriceListId = Guid.Parse("00000000-0000-0000-0000-000000000601"),
                }, uow.Transaction));
            await uow.CommitAsync(CancellationToken.None);

            var pin = configuration["Bootstrap:Admin:Pin"];
            if (!string.IsNullOrWhiteSpace(pin))
                await scope.ServiceProvider.GetRequiredService<AdminSeeder>().SeedAsync(
                    configuration["Bootstrap:Admin:Username"] ?? "admin",
                    configuration["Bootstrap:Admin:FullName"] ?? "Yönetici",
                    pin);
        }
    }
}
