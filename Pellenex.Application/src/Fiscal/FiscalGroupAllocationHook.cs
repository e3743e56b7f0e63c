namespace Pellenex.Application.Fiscal;

using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Sales;
using Pellenex.Application.Services.Sales.BillGroups;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;

/// <summary>
/// Maps the device's group-of-payment tags to persisted payments after the sale commits: each
/// tagged payment is allocated (clamped to the group's remaining), affected groups settle, and
/// every problem is surfaced as a warning.
/// </summary>
internal sealed class FiscalGroupAllocationHook : IPaymentSettlementHook
{
    /// <summary>
    /// Half a kuruş: amounts closer than this count as equal, so rounding leftovers raise no
    /// warning and allocate nothing. For example, a remaining of 0.004 is treated as zero.
    /// </summary>
    private const decimal Epsilon = 0.005m;

    private readonly IBillGroupRepository repo;
    private readonly IReadOnlyList<Guid?> groupOfPayment; // per sale-payment index, as uploaded
    private readonly IReadOnlyList<bool> unmatched; // device payments we could not map back to a payment row
    private readonly Guid? actorUserId;
    private readonly IClock clock;
    private readonly Guid? onlyGroupId; // scope the underpayment report to one group

    /// <summary>
    /// Accumulated warnings for the result; a fresh hook is built per payment by the caller.
    /// </summary>
    public List<string> Problems { get; } = new();

    /// <summary>
    /// Builds the hook for one modal payment.
    /// </summary>
    /// <param name="repo">Persist-side bill group repository.</param>
    /// <param name="groupOfPayment">Per-payment group tags (null = abstract/ortak).</param>
    /// <param name="unmatched">Per-payment flags for device payments that could not be mapped back.</param>
    /// <param name="actorUserId">Cashier user id.</param>
    /// <param name="clock">Service clock for settlement timestamps.</param>
    /// <param name="onlyGroupId">Limits the report of partially paid groups to this group.</param>
    public FiscalGroupAllocationHook(
        IBillGroupRepository repo,
        IReadOnlyList<Guid?> groupOfPayment,
        IReadOnlyList<bool> unmatched,
        Guid? actorUserId,
        IClock clock,
        Guid? onlyGroupId = null)
    {
        this.repo = repo;
        this.groupOfPayment = groupOfPayment;
        this.unmatched = unmatched;
        this.actorUserId = actorUserId;
        this.clock = clock;
        this.onlyGroupId = onlyGroupId;
    }

    /// <inheritdoc/>
    public Task<Error?> ValidateAsync(Sale sale, IReadOnlyList<PaymentDto> payments, CancellationToken ct)
        => Task.FromResult<Error?>(null);

    /// <inheritdoc/>
    public async Task ApplyAsync(Sale sale, IReadOnlyList<Payment> insertedPayments, CancellationToken ct)
    {
        var ledger = await BillGroupLedger.LoadAsync(this.repo, sale.Id, true, ct).ConfigureAwait(false);
        HashSet<Guid> affected = new();
        for (int i = 0; i < insertedPayments.Count; i++)
        {
            var payment = insertedPayments[i];
            // The unmatched flag is checked before the group tag, so an unmatched payment is
            // reported and left unassigned even if it also carries a tag. Indexes past either list
            // count as not flagged and untagged.
            if (i < this.unmatched.Count && this.unmatched[i])
            {
                this.Problems.Add($"{payment.Amount:0.00} TL cihaz ödemesi bir ödeme satırına bağlanamadı; "
                    + "hesap grubuna atanmadı (Hesabı böl ekranından dağıtın).");
                continue;
            }

            // An untagged (shared) payment, or one beyond the uploaded tags, is skipped without a
            // warning.
            if (i >= this.groupOfPayment.Count || this.groupOfPayment[i] is not { } groupId)
            {
                continue;
            }

            var group = ledger.FindGroup(groupId);
            if (group is null || group.IsPaid)
            {
                this.Problems.Add($"{payment.Amount:0.00} TL ödemenin hesap grubu bulunamadı ya da zaten ödenmiş; atanmadı.");
                continue;
            }

            // Allocate what the group still owes and warn when more was paid than that.
            decimal amount = Math.Min(payment.Amount, ledger.GroupRemaining(groupId));
            // For example, a 120.00 payment to a group with 100.00 remaining allocates 100.00 and
            // warns that 20.00 was not assigned.
            if (amount < payment.Amount - Epsilon)
            {
                this.Problems.Add($"'{group.Label}' hesabına grubun kalanından fazla ödeme geldi "
                    + $"({payment.Amount:0.00} TL); fazlası atanmadı.");
            }

            // If the group's remaining is already within Epsilon, nothing is allocated and the
            // group is not marked affected, so it is not settled here.
            if (amount <= Epsilon)
            {
                continue;
            }

            await ledger.AllocatePaymentAsync(payment.Id, groupId, amount, this.actorUserId, ct).ConfigureAwait(false);
            affected.Add(groupId);
        }

        // Settling runs once, after all allocations, and only for groups that received an amount.
        // A failure becomes a warning rather than an exception, because the sale is already saved.
        var warning = await ledger.SettleAffectedAsync(affected, this.actorUserId, this.clock.UtcNow, ct).ConfigureAwait(false);
        if (warning is not null)
        {
            this.Problems.Add("Hesap grupları kapatılamadı: " + warning.Message);
        }

        // A group left partially paid: named explicitly so the warning can say which account is
        // behind instead of a bare "eksik ödeme".
        foreach (var group in ledger.Groups.Where(g => (this.onlyGroupId is null || g.Id == this.onlyGroupId) && !g.IsPaid
            && ledger.GroupRemaining(g.Id) > Epsilon))
        {
            // With no onlyGroupId, every unpaid group still owing more than Epsilon is listed.
            // With one set, only that group is reported.
            this.Problems.Add($"'{group.Label}' hesabı tam ödenmedi (kalan {ledger.GroupRemaining(group.Id):0.00} TL).");
        }
    }
}
