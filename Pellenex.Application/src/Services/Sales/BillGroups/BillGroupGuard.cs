using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;

namespace Pellenex.Application.Services.Sales.BillGroups;

/// <summary>
/// Hesap bölüşümü (hesap grubu) kurallarının adisyon değişikliklerinde kullanılan ortak
/// korumaları.
/// </summary>
public static class BillGroupGuard
{
    /// <summary>
    /// Ödenmiş gruptaki kalemin değiştirilmesini reddeder; değilse null.
    /// </summary>
    public static async Task<Error?> EnsureItemMutableAsync(
        IBillGroupRepository repo, Guid saleId, Guid saleItemId, CancellationToken ct)
    {
        // With no repository there are no bill-group rules to enforce, so every guard here lets
        // the change go ahead.
        if (repo is null) return null;
        var ledger = await BillGroupLedger.LoadAsync(repo, saleId, forUpdate: true, ct).ConfigureAwait(false);
        return ledger.IsInPaidGroup(saleItemId)
            ? Error.Conflict("Ödenmiş hesap grubundaki kalem değiştirilemez; önce ters işlem gerekir.")
            : null;
    }

    /// <summary>
    /// Kalemin açık paylarını düşürür; kalem ödenmiş bir gruptaysa reddedilir. Etkilenen
    /// gruplar ardından yeniden dengelenir.
    /// </summary>
    public static async Task<Error?> DropOpenSharesAsync(
        IBillGroupRepository repo, Guid saleId, SaleItem item,
        Guid? actorUserId, DateTime nowUtc, CancellationToken ct)
    {
        if (repo is null) return null;
        var ledger = await BillGroupLedger.LoadAsync(repo, saleId, forUpdate: true, ct).ConfigureAwait(false);
        // The paid check comes before the share lookup, so an item in a paid group is rejected
        // even if it has no open shares.
        if (ledger.IsInPaidGroup(item.Id))
            return Error.Conflict("Ödenmiş hesap grubundaki kalem değiştirilemez; önce ters işlem gerekir.");
        // An item with no shares at all has nothing to drop and no group to rebalance.
        if (!ledger.SharesOf(item.Id).Any()) return null;

        var affected = new HashSet<Guid>();
        // An empty replacement list removes every open share of the item. Each group it touches is
        // collected in affected.
        var err = await ledger.ReplaceOpenSharesAsync(item,
                Array.Empty<(BillGroup Group, ShareFraction Share)>(), actorUserId, affected, ct)
            .ConfigureAwait(false);
        if (err is not null) return err;
        // Rebalancing runs only after the replacement succeeded, so it works on the item's new
        // shares.
        return await ledger.SettleAffectedAsync(affected, actorUserId, nowUtc, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Kalemin açık paylarını mevcut haliyle yeniden uygular; kalem ödenmiş bir gruptaysa
    /// reddedilir. Etkilenen gruplar ardından yeniden dengelenir.
    /// </summary>
    public static async Task<Error?> RecomputeOpenSharesAsync(
        IBillGroupRepository repo, Guid saleId, SaleItem item,
        Guid? actorUserId, DateTime nowUtc, CancellationToken ct)
    {
        if (repo is null) return null;
        var ledger = await BillGroupLedger.LoadAsync(repo, saleId, forUpdate: true, ct).ConfigureAwait(false);
        if (ledger.IsInPaidGroup(item.Id))
            return Error.Conflict("Ödenmiş hesap grubundaki kalem değiştirilemez; önce ters işlem gerekir.");
        var open = ledger.OpenSharesOf(item.Id);
        if (open.Count == 0) return null;

        var affected = new HashSet<Guid>();
        // The current open shares are passed back as their own replacement, so they keep their
        // groups and fractions while being applied again.
        var err = await ledger.ReplaceOpenSharesAsync(item, open, actorUserId, affected, ct).ConfigureAwait(false);
        if (err is not null) return err;
        return await ledger.SettleAffectedAsync(affected, actorUserId, nowUtc, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Adisyonda ödenmiş bir hesap grubu varsa işlemi reddeder; değilse null.
    /// </summary>
    public static async Task<Error?> EnsureNoPaidGroupAsync(
        IBillGroupRepository repo, Guid saleId, CancellationToken ct)
    {
        if (repo is null) return null;
        var hasPaid = (await repo.ListGroupsBySaleAsync(saleId, forUpdate: true, ct).ConfigureAwait(false))
            .Any(g => g.IsPaid);
        return hasPaid
            ? Error.Conflict("Ödenmiş hesap grubu olan adisyon taşınamaz; ödenmiş hesap grubundaki kalem değiştirilemez, önce ters işlem gerekir.")
            : null;
    }

    /// <summary>
    /// Ödenmiş grup varsa değiştirme reddedilir (conflict); aksi halde adisyonun tüm
    /// grupları soft-delete ile kaldırılır.
    /// </summary>
    public static async Task<Error?> RemoveOpenGroupsAsync(
        IBillGroupRepository repo, Guid saleId, Guid? actorUserId, CancellationToken ct)
    {
        if (repo is null) return null;
        var groups = await repo.ListGroupsBySaleAsync(saleId, forUpdate: true, ct).ConfigureAwait(false);
        // The whole check runs before any delete, so a conflict leaves every group in place.
        if (groups.Any(g => g.IsPaid))
            return Error.Conflict("Ödenmiş hesap grubundaki kalem değiştirilemez; önce ters işlem gerekir.");
        if (groups.Count > 0)
            await repo.SoftDeleteGroupsAsync(groups.Select(g => g.Id).ToList(), actorUserId, ct)
                .ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Adisyon üzerinde herhangi bir hesap-bölüşüm grubu varsa birleştirme reddedilir;
    /// değilse null.
    /// </summary>
    public static async Task<Error?> EnsureNoGroupsAsync(
        IBillGroupRepository repo, Guid saleId, CancellationToken ct)
    {
        if (repo is null) return null;
        var groups = await repo.ListGroupsBySaleAsync(saleId, true, ct).ConfigureAwait(false);
        // Open groups block merging too, not just paid ones.
        return groups.Count > 0
            ? Error.Conflict("Hesap grubu kurulmuş adisyon birleştirilemez; önce grupları sıfırlayın.")
            : null;
    }
}
