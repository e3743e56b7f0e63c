/*
 * Blocks an update install while any registered tenant has an open fiscal transaction on any of
 * its terminals. For each tenant it enters that tenant's background scope, opens a new DI scope
 * and a read-committed unit of work, lists the terminals and asks the fiscal repository for each
 * terminal's open transactions. The first non-empty list returns a reason string; null means no
 * tenant blocks the install.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Infrastructure.Updates;
using Microsoft.Extensions.DependencyInjection;

namespace Pellenex.Api.Installation;

/// <summary>Herhangi bir kiracıda herhangi bir terminal için bekleyen ÖKC/mali işlem varsa güncellemeyi erteler.</summary>
public sealed class FiscalUpdateGate(IServiceScopeFactory scopes, ITenantRegistry registry, IBackgroundTenantScope backgroundTenant) : IUpdateInstallGate
{
    public async Task<string?> BlockReasonAsync(CancellationToken ct)
    {
        foreach (var entry in registry.All)
        {
            using var tenantScope = backgroundTenant.Begin(entry.Code);
            await using var scope = scopes.CreateAsyncScope();
            var sp = scope.ServiceProvider;
            var uow = sp.GetRequiredService<IUnitOfWork>();
            await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
            try
            {
                var fiscalRepo = sp.GetRequiredService<IFiscalTransactionRepository>();
                var terminals = await sp.GetRequiredService<ITerminalRepository>().ListAsync(ct).ConfigureAwait(false);
                foreach (var terminal in terminals)
                {
                    var pending = await fiscalRepo.ListOpenByTerminalAsync(terminal.Id, ct).ConfigureAwait(false);
                    if (pending.Count > 0) return "bekleyen ÖKC işlemi var";
                }
            }
            finally
            {
                // The unit of work only reads here, so it is rolled back; being in finally, this
                // also runs when the early return leaves both loops or a repository call throws.
                await uow.RollbackAsync(ct).ConfigureAwait(false);
            }
        }
        return null;
    }
}
