using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;

namespace Pellenex.Application.Services.Sales.BillGroups;

/// <summary>
/// A sale's open+paid bill-group state, loaded once so allocation and settlement run
/// against one consistent view (SOLID). A paid group is locked.
/// </summary>
internal sealed class BillGroupLedger
{
    /// <summary>Kuruş tolerance: a group counts as settled when its remaining is ≤ this.</summary>
    public const decimal Tolerance = 0.005m;

    private readonly IBillGroupRepository _repo;

    /// <summary>
    /// The constructor is private, so instances come only from LoadAsync.
    /// </summary>
    private BillGroupLedger(IBillGroupRepository repo, Guid saleId,
        List<BillGroup> groups, List<BillGroupItem> shares, List<PaymentAllocation> allocations)
    {
        _repo = repo;
        SaleId = saleId;
        Groups = groups;
        Shares = shares;
        Allocations = allocations;
    }

    public Guid SaleId { get; }
    public List<BillGroup> Groups { get; }
    public List<BillGroupItem> Shares { get; }
    public List<PaymentAllocation> Allocations { get; }

    /// <summary>Loads the sale's non-deleted groups, shares, and payment allocations.</summary>
    public static async Task<BillGroupLedger> LoadAsync(
        IBillGroupRepository repo, Guid saleId, bool forUpdate, CancellationToken ct)
    {
        var groups = await repo.ListGroupsBySaleAsync(saleId, forUpdate, ct).ConfigureAwait(false);
        var shares = await repo.ListItemsBySaleAsync(saleId, ct).ConfigureAwait(false);
        var allocations = await repo.ListPaymentAllocationsBySaleAsync(saleId, ct).ConfigureAwait(false);
        // Shares and allocations are kept only when their group was loaded, so totals never count
        // rows tied to groups outside this list.
        var groupIds = groups.Select(g => g.Id).ToHashSet();
        return new BillGroupLedger(repo, saleId, groups.ToList(),
            shares.Where(s => groupIds.Contains(s.BillGroupId)).ToList(),
            allocations.Where(a => groupIds.Contains(a.BillGroupId)).ToList());
    }

    public BillGroup? FindGroup(Guid groupId) => Groups.FirstOrDefault(g => g.Id == groupId);

    /// <summary>Sum of a group's per-line gross shares (its total).</summary>
    public decimal GroupTotal(Guid groupId) =>
        Shares.Where(s => s.BillGroupId == groupId).Sum(s => s.AllocatedGross);

    /// <summary>Sum of a group's payment allocations (what has been collected).</summary>
    public decimal GroupPaid(Guid groupId) =>
        Allocations.Where(a => a.BillGroupId == groupId).Sum(a => a.Amount);

    /// <summary>Group total minus group paid, never below zero.</summary>
    public decimal GroupRemaining(Guid groupId) => Math.Max(0m, GroupTotal(groupId) - GroupPaid(groupId));

    /// <summary>Sum of the allocations spawned by one payment (its <c>OverPaidAmount</c> cover).</summary>
    public decimal PaymentAllocated(Guid paymentId) =>
        Allocations.Where(a => a.PaymentId == paymentId).Sum(a => a.Amount);

    /// <summary>The group shares that cover one sale line.</summary>
    public IEnumerable<BillGroupItem> SharesOf(Guid saleItemId) => Shares.Where(s => s.SaleItemId == saleItemId);

    /// <summary>True when some share of the line sits on a paid (locked) group.</summary>
    public bool IsInPaidGroup(Guid saleItemId) =>
        SharesOf(saleItemId).Any(s => FindGroup(s.BillGroupId)?.IsPaid == true);

    /// <summary>A sale line's fractions summed exactly across its shares.</summary>
    public ShareFraction AllocatedFraction(Guid saleItemId) =>
        SharesOf(saleItemId).Aggregate(ShareFraction.Zero, (acc, s) =>
            acc + ShareFraction.Of(s.ShareNumerator, s.ShareDenominator));

    /// <summary>
    /// The part of a sale line already billed into PAID groups: the summed fraction of those
    /// shares plus the amounts they hold. Only the remainder may be re-spread on an edit.
    /// </summary>
    public (ShareFraction Fraction, LineShareAmounts Amounts) PaidPart(Guid saleItemId)
    {
        var fraction = ShareFraction.Zero;
        var amounts = LineShareAmounts.Zero;
        // A share whose group is not in Groups counts as open, not paid.
        foreach (var share in SharesOf(saleItemId).Where(s => FindGroup(s.BillGroupId)?.IsPaid == true))
        {
            fraction += ShareFraction.Of(share.ShareNumerator, share.ShareDenominator);
            amounts += Amounts(share);
        }
        return (fraction, amounts);
    }

    /// <summary>The line-share amounts a stored share carries.</summary>
    public static LineShareAmounts Amounts(BillGroupItem share) => new(
        share.AllocatedQuantity, share.AllocatedDiscount, share.AllocatedTax, share.AllocatedGross);

    /// <summary>
    /// Replaces a sale line's OPEN shares with a new spread — the partial-edit primitive.
    /// Stale open shares are soft-deleted, the new ones inserted, and the touched OPEN
    /// groups recorded in <paramref name="affected"/> so the caller re-settles them.
    /// A touched PAID group refuses with <see cref="Error.Conflict"/>.
    /// </summary>
    public async Task<Error?> ReplaceOpenSharesAsync(
        SaleItem item,
        IReadOnlyList<(BillGroup Group, ShareFraction AddedShare)> openShares,
        Guid? actorUserId,
        ISet<Guid> affected,
        CancellationToken ct)
    {
        // The new groups' fractions sit on top of the share already held by PAID groups,
        // so the line's total fraction can never exceed one.
        if (openShares.Any(x => x.Group.IsPaid))
            return Error.Conflict("Ödenmiş hesap grubundaki kalem değiştirilemez; önce ters işlem gerekir.");

        var (paidFraction, paidAmounts) = PaidPart(item.Id);
        // Sorting by SortOrder, then Id, fixes the order of the new groups. The allocator output
        // is matched to the groups by index, so the same input always gives each group the same
        // piece.
        var ordered = openShares
            .OrderBy(x => x.Group.SortOrder).ThenBy(x => x.Group.Id)
            .ToList();
        var newFraction = ordered.Aggregate(ShareFraction.Zero, (acc, x) => acc + x.AddedShare);
        // Example: if paid groups already hold 1/2 of the line, new open shares may add up to at
        // most 1/2.
        if (paidFraction + newFraction > ShareFraction.One)
            return Error.Conflict("Bir kalemin toplam payı 1'i aşamaz; aynı kalem iki hesaptan tahsil edilemez.");

        var pairs = new List<(BillGroup Group, int Numerator, int Denominator)>(ordered.Count);
        foreach (var (group, addedShare) in ordered)
        {
            // Stored shares use int numerator and denominator. A fraction that does not fit is
            // refused here, before anything is written.
            if (!addedShare.TryToInt32(out var numerator, out var denominator))
                return Error.Validation("Pay kesri çok büyük; daha sade bir kesir kullanın.");
            pairs.Add((group, numerator, denominator));
        }

        // Every refusal happens before the soft-delete below, so a refused edit leaves both the
        // store and this ledger unchanged.
        IReadOnlyList<LineShareAmounts> splits;
        try
        {
            // The line WITHOUT its paid part is spread by the new fractions, so paid groups
            // keep exactly what they were billed and the pieces stay disjoint.
            splits = BillShareAllocator.Allocate(
                LineShareAmounts.FromLine(item),
                paidFraction,
                paidAmounts,
                ordered.Select(x => x.AddedShare).ToList());
        }
        catch (ArgumentException)
        {
            // An ArgumentException from the allocator is reported as the same over-allocation
            // conflict as the check above.
            return Error.Conflict("Bir kalemin toplam payı 1'i aşamaz; aynı kalem iki hesaptan tahsil edilemez.");
        }

        var stale = SharesOf(item.Id).Where(s => FindGroup(s.BillGroupId)?.IsPaid != true).ToList();
        // Groups that only lose a share are also marked affected. Their totals drop, so they must
        // be re-settled too.
        foreach (var share in stale)
            affected.Add(share.BillGroupId);
        await _repo.SoftDeleteItemsAsync(stale.Select(s => s.Id).ToList(), actorUserId, ct).ConfigureAwait(false);
        // Removing the shares from the in-memory list keeps GroupTotal in step with the store for
        // the settle pass that follows.
        Shares.RemoveAll(stale.Contains);

        for (var i = 0; i < pairs.Count; i++)
        {
            var (group, numerator, denominator) = pairs[i];
            var split = splits[i];
            var share = new BillGroupItem
            {
                Id = Guid.NewGuid(),
                BillGroupId = group.Id,
                SaleItemId = item.Id,
                ShareNumerator = numerator,
                ShareDenominator = denominator,
                AllocatedQuantity = split.Quantity,
                AllocatedNet = split.Net,
                AllocatedDiscount = split.Discount,
                AllocatedTax = split.Tax,
                AllocatedGross = split.Gross,
                CreatedBy = actorUserId,
                UpdatedBy = actorUserId,
            };
            await _repo.InsertItemAsync(share, ct).ConfigureAwait(false);
            Shares.Add(share);
            affected.Add(group.Id);
        }

        return null;
    }

    /// <summary>The line's open (unpaid-group) shares with their groups.</summary>
    public List<(BillGroup Group, ShareFraction AddedShare)> OpenSharesOf(Guid saleItemId) =>
        SharesOf(saleItemId)
            .Select(s => (Group: FindGroup(s.BillGroupId), Fraction: ShareFraction.Of(s.ShareNumerator, s.ShareDenominator)))
            .Where(x => x.Group is not null && !x.Group.IsPaid)
            .Select(x => (x.Group!, x.Fraction))
            .ToList();

    /// <summary>
    /// Re-settles every touched group after an item change: for an open
    /// group, recompute its total as the sum of its shares, refuse a reduction below its
    /// paid amount, and mark it paid once the kuruş remainder is within
    /// <see cref="Tolerance"/>. Every touched group is stamped and saved.
    /// </summary>
    public async Task<Error?> SettleAffectedAsync(
        ISet<Guid> affected, Guid? actorUserId, DateTime nowUtc, CancellationToken ct)
    {
        // This returns on the first conflict. Groups earlier in SortOrder have already been saved
        // by then.
        foreach (var group in Groups.Where(g => affected.Contains(g.Id)).OrderBy(g => g.SortOrder))
        {
            // Paid groups are locked, so they are only stamped and saved, never recomputed.
            if (!group.IsPaid)
            {
                var total = GroupTotal(group.Id);
                var paid = GroupPaid(group.Id);
                // A payment may exceed the new total only by the tolerance. Anything more means
                // the edit shrank the group below what it has already collected.
                if (paid > total + Tolerance)
                    return Error.Conflict("Hesap grubuna alınmış ödeme grubun yeni tutarını aşıyor; bu değişiklik yapılamaz.");
                // Requiring both paid and total to be positive keeps an empty or unpaid group
                // open. Example: a total of 100.00 with 99.996 paid leaves 0.004, which is within
                // 0.005, so the group becomes Paid.
                if (paid > 0 && total > 0 && paid >= total - Tolerance)
                {
                    group.Status = "Paid";
                    group.PaidAtUtc = nowUtc;
                }
            }

            group.UpdatedBy = actorUserId;
            await _repo.UpdateGroupAsync(group, ct).ConfigureAwait(false);
        }

        return null;
    }

    /// <summary>
    /// Registers a payment's allocation to the group it pays and keeps the ledger's
    /// in-memory copy current so later <see cref="GroupRemaining"/> and settle checks see it.
    /// </summary>
    public async Task AllocatePaymentAsync(
        Guid paymentId, Guid groupId, decimal amount, Guid? actorUserId, CancellationToken ct)
    {
        var allocation = new PaymentAllocation
        {
            Id = Guid.NewGuid(),
            PaymentId = paymentId,
            BillGroupId = groupId,
            Amount = amount,
            CreatedBy = actorUserId,
            UpdatedBy = actorUserId,
        };
        await _repo.InsertPaymentAllocationAsync(allocation, ct).ConfigureAwait(false);
        // The new allocation is added to the in-memory list so that GroupPaid, GroupRemaining and
        // PaymentAllocated include it without a reload.
        Allocations.Add(allocation);
    }
}
