/*
 * Reads installation facts from the first tenant in the registry only: the count of active
 * terminals, whether any active terminal uses a fiscal mode other than "Off", and the business
 * profile. The reads run inside that tenant's background scope, a new DI scope and a
 * read-committed unit of work that is rolled back in finally, so nothing is written.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Infrastructure.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace Pellenex.Api.Installation;

/// <summary>Kurulum bilgilerini (aktif terminal sayısı, mali mod kullanımı, işletme profili) kayıtlı ilk kiracıdan salt okunur
/// bir iş biriminde okur.</summary>
public sealed class InstallationFactsProvider(IServiceScopeFactory scopes, ITenantRegistry registry, IBackgroundTenantScope backgroundTenant) : IInstallationFactsProvider
{
    public async Task<InstallationFacts> GetAsync(CancellationToken ct)
    {
        // Kayıtlı kiracı yoksa boş bilgi döner.
        var tenant = registry.All.FirstOrDefault();
        if (tenant is null)
            return new InstallationFacts(0, false, null);

        using var tenantScope = backgroundTenant.Begin(tenant.Code);
        await using var scope = scopes.CreateAsyncScope();
        var sp = scope.ServiceProvider;
        var uow = sp.GetRequiredService<IUnitOfWork>();
        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var terminals = await sp.GetRequiredService<ITerminalRepository>().ListAsync(ct).ConfigureAwait(false);
            var active = terminals.Where(t => t.IsActive).ToList();
            // The comparison is ordinal and case-sensitive, so a mode such as "off" counts as
            // fiscal; inactive terminals never count, whatever their mode.
            var fiscal = active.Any(t => !string.Equals(t.FiscalMode, "Off", StringComparison.Ordinal));
            var profile = await sp.GetRequiredService<IBusinessProfileRepository>().GetAsync(ct).ConfigureAwait(false);
            // A missing profile or a blank name gives no business record, e.g. a name of "  "
            // yields null even when the tax fields are filled.
            var business = profile is null || string.IsNullOrWhiteSpace(profile.Name)
                ? null
                : new InstallationBusiness(profile.Name, profile.TaxNumber, profile.TaxOffice, profile.Phone, profile.Address);

            return new InstallationFacts(active.Count, fiscal, business);
        }
        finally
        {
            await uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
