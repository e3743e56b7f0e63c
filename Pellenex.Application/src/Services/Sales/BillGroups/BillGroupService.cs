/*
 * Manages per-person bill groups under a sale: creating groups, giving each group fractional
 * shares of sale items, resetting groups, paying a group, and assigning existing payments to
 * groups. Every command except payment goes through RunAsync. RunAsync opens a ReadCommitted unit
 * of work, locks the sale, replays a recorded request id, checks the branch, open status and
 * active fiscal transactions, and loads the ledger for update. It then runs a delegate that
 * returns an Error or null, records the request id and commits, or rolls back on any failure.
 * PayAsync hands the money to CloseSaleWithPaymentService and plugs in a GroupPaymentHook that
 * checks the amount against the group and assigns the inserted payments to it. BuildViewAsync
 * assembles the read model that every command and GetAsync return.
 */
using System.Data;
using System.Data.Common;
using System.Numerics;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Fiscal;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales.BillGroups;

/// <summary>
/// Herkes kendi ödesin: adisyon altında hesap grupları. Grup yönetimi bu serviste;
/// para CloseSale yolundan geçer.
/// </summary>
public sealed class BillGroupService
{
    /// <summary>
    /// Operation names scope idempotency records: TryGetAsync and RecordAsync look up a request id
    /// together with the operation name. Renaming one means request ids already recorded under the
    /// old name are no longer replayed.
    /// </summary>
    public const string CreateOperation = "bill_groups.create";
    public const string AllocateOperation = "bill_groups.allocate";
    public const string ResetOperation = "bill_groups.reset";
    public const string PayOperation = "bill_groups.pay";
    public const string AssignPaymentOperation = "bill_groups.assign_payment";
    public const string UnassignPaymentOperation = "bill_groups.unassign_payment";

    /// <summary>
    /// MaxActiveGroups caps the group count, both from labels or count and in seat mode.
    /// MaxShareDenominator bounds the share fractions accepted by AllocateAsync.
    /// </summary>
    private const int MaxActiveGroups = 50;
    private const int MaxLabelLength = 50;
    private const int MaxShareDenominator = 1000;
    /// <summary>
    /// Half-cent tolerance for every money comparison. With 40.00 available, assigning 40.00
    /// passes. A payment whose unassigned rest is 0.004 counts as fully assigned.
    /// </summary>
    private const decimal PaymentEpsilon = 0.005m;

    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _saleItems;
    private readonly IPaymentRepository _payments;
    private readonly IBillGroupRepository _billGroups;
    private readonly CloseSaleWithPaymentService _payService;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<BillGroupService> _logger;
    /// <summary>
    /// Both trailing dependencies are optional. Without an idempotency store, any call that passes
    /// a request id fails before touching the database.
    /// </summary>
    private readonly IIdempotencyStore? _idempotency;
    private readonly IFiscalTransactionRepository? _fiscalTransactions;

    public BillGroupService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ISaleItemRepository saleItems,
        IPaymentRepository payments,
        IBillGroupRepository billGroups,
        CloseSaleWithPaymentService payService,
        IPosSession session,
        IClock clock,
        ILogger<BillGroupService> logger,
        IIdempotencyStore? idempotency = null,
        IFiscalTransactionRepository? fiscalTransactions = null)
    {
        _uow = uow;
        _sales = sales;
        _saleItems = saleItems;
        _payments = payments;
        _billGroups = billGroups;
        _payService = payService;
        _session = session;
        _clock = clock;
        _logger = logger;
        _idempotency = idempotency;
        _fiscalTransactions = fiscalTransactions;
    }

    /// <summary>
    /// Read-only path: the sale is fetched without a lock, and the unit of work is rolled back in
    /// the finally block even on success, so nothing is ever committed here.
    /// </summary>
    public async Task<Result<BillGroupsView>> GetAsync(Guid saleId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var sale = await _sales.GetByIdAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null)
                return Result.Failure<BillGroupsView>(new Error("not_found", "Adisyon bulunamadı."));
            var view = await BuildViewAsync(sale, ct).ConfigureAwait(false);
            return Result.Success(view);
        }
        finally
        {
            // okuma yolu olduğu için kilit tutmadan kapat.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Adisyonda henüz açık hesap grupları yokken grupları kurar. manual: boş, eşit kişi sayılı
    /// gruplar; equal: tüm kalemlerin eşit dilimleri; seat: koltuk numarası girilmiş kalemlerden
    /// koltuk başına bir grup.
    /// </summary>
    public Task<Result<BillGroupsView>> CreateAsync(
        Guid saleId,
        string mode,
        int? count,
        IReadOnlyList<string>? labels,
        Guid? requestId = null,
        CancellationToken ct = default)
    {
        // A null mode stays null and fails ValidateCreate. A null entry in labels becomes an empty
        // string, which ValidateCreate rejects as a zero-length label.
        var normalizedMode = mode?.Trim().ToLowerInvariant();
        var cleanLabels = labels?.Select(l => l?.Trim() ?? string.Empty).ToList();
        var modeError = ValidateCreate(normalizedMode, count, cleanLabels);
        if (modeError is not null)
            return Task.FromResult(Result.Failure<BillGroupsView>(modeError));

        // The payload uses the normalized mode and trimmed labels, so " Equal" and "equal" hash
        // the same for replay purposes.
        return RunAsync(CreateOperation, saleId, requestId, new { saleId, mode = normalizedMode, count, labels = cleanLabels }, requireOpenSale: true,
            async (ledger, sale) =>
            {
                // Only unpaid groups block a new split. Paid groups can remain, and the new groups
                // are numbered after them.
                if (ledger.Groups.Any(g => !g.IsPaid))
                    return Error.Conflict("Adisyonda açık hesap grupları var; yeni bölme için önce grupları sıfırlayın.");

                var items = await _saleItems.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
                // Example: two paid groups with sort orders 1 and 3 give nextSort 4 and labelBase
                // 2, so default labels continue from person 3.
                var nextSort = ledger.Groups.Count == 0 ? 1 : ledger.Groups.Max(g => g.SortOrder) + 1;
                var labelBase = ledger.Groups.Count;
                var actor = _session.UserId;
                var affected = new HashSet<Guid>();

                switch (normalizedMode)
                {
                    case "manual":
                    {
                        // count is non-null here whenever labels are empty, because ValidateCreate
                        // rejects manual and equal modes that have neither.
                        var n = cleanLabels is { Count: > 0 } ? cleanLabels.Count : count!.Value;
                        for (var i = 0; i < n; i++)
                            await NewGroupAsync(ledger, sale.Id, LabelAt(cleanLabels, i, labelBase), null, nextSort + i, ct).ConfigureAwait(false);
                        break;
                    }

                    case "equal":
                    {
                        // Each non-system item's still-unallocated remainder is split evenly over
                        // the new groups. Example: an item with 1/3 already held by a paid group
                        // and n = 2 leaves 2/3, so each new group gets 1/3.
                        var n = cleanLabels is { Count: > 0 } ? cleanLabels.Count : count!.Value;
                        var created = new List<BillGroup>(n);
                        for (var i = 0; i < n; i++)
                            created.Add(await NewGroupAsync(ledger, sale.Id, LabelAt(cleanLabels, i, labelBase), null, nextSort + i, ct).ConfigureAwait(false));
                        // Servis ücreti/kuver sistem kalemleri kişilere paylaştırılmaz.
                        var parts = new ShareFraction(n, 1);
                        foreach (var item in items.Where(bg => !SystemProducts.IsSystem(bg.ProductId)))
                        {
                            var remaining = ShareFraction.One - ledger.AllocatedFraction(item.Id);
                            // Items already fully allocated to existing groups are skipped.
                            // Dividing a zero remainder would give empty shares.
                            if (remaining.Sign <= 0) continue;
                            var share = remaining / parts;
                            var err = await ledger.ReplaceOpenSharesAsync(
                                item, created.Select(g => (g, share)).ToList(), actor, affected, ct).ConfigureAwait(false);
                            // Returning the error stops the loop; RunAsync then rolls back the
                            // groups and shares written so far.
                            if (err is not null) return err;
                        }
                        break;
                    }

                    case "seat":
                    {
                        // Only items that carry a seat number and still have an unallocated
                        // remainder take part. Each distinct seat, in ascending order, gets one
                        // group labelled with that seat number.
                        var seated = items.Where(z => z.SeatNo is not null
                            && (ShareFraction.One - ledger.AllocatedFraction(z.Id)).Sign > 0).ToList();
                        if (seated.Count == 0)
                            return Error.Validation("Koltuk numarası girilmiş ve tahsis edilmemiş kalem yok.");

                        var seats = seated.Select(by => by.SeatNo!.Value).Distinct().OrderBy(s => s).ToList();
                        // The group limit is checked here because ValidateCreate skips count
                        // checks for seat mode.
                        if (seats.Count > MaxActiveGroups)
                            return Error.Validation($"En fazla {MaxActiveGroups} hesap grubu kurulabilir.");

                        var bySeat = new Dictionary<short, BillGroup>();
                        for (var i = 0; i < seats.Count; i++)
                            bySeat[seats[i]] = await NewGroupAsync(ledger, sale.Id, $"Koltuk {seats[i]}", seats[i], nextSort + i, ct).ConfigureAwait(false);

                        foreach (var item in seated)
                        {
                            // Each seated item's whole remaining fraction goes to the single group
                            // of its seat.
                            var remaining = ShareFraction.One - ledger.AllocatedFraction(item.Id);
                            var err = await ledger.ReplaceOpenSharesAsync(
                                item, new[] { (bySeat[item.SeatNo!.Value], remaining) }, actor, affected, ct).ConfigureAwait(false);
                            if (err is not null) return err;
                        }
                        break;
                    }

                    // ValidateCreate admits only the three handled modes, so this branch is
                    // reached with no work to do.
                    default:
                        break;
                }

                // Servis ücreti/kuver: grup tutarlarının toplamına oranla otomatik dağılır.
                var systemErr = await BillGroupSystemLines.RebalanceAsync(ledger, items, actor, affected, ct).ConfigureAwait(false);
                if (systemErr is not null) return systemErr;

                _logger.LogInformation(
                    "{UserId} kullanıcısı {SaleId} adisyonunda {Mode} hesap bölmesi kurdu.",
                    actor, saleId, normalizedMode);

                // Null signals success to RunAsync, which then records the request id and commits.
                return null;
            }, ct);
    }

    /// <summary>
    /// Replaces the open shares of one sale item with the given group fractions, then redistributes
    /// system lines and re-evaluates the payment state of every group touched.
    /// </summary>
    public Task<Result<BillGroupsView>> AllocateAsync(
        Guid saleId,
        Guid saleItemId,
        IReadOnlyList<BillGroupShareInput> shares,
        Guid? requestId = null,
        CancellationToken ct = default)
    {
        // A null list becomes empty. An empty list passes validation and reaches
        // ReplaceOpenSharesAsync as an empty target list.
        shares ??= [];
        foreach (var s in shares)
        {
            // Each fraction must satisfy 0 < numerator ≤ denominator ≤ 1000. Example: 3/2 and
            // 1/1001 are rejected, 1/3 is accepted.
            if (s.Numerator <= 0 || s.Denominator <= 0 || s.Numerator > s.Denominator || s.Denominator > MaxShareDenominator)
                return Task.FromResult(Result.Failure<BillGroupsView>(
                    Error.Validation($"Pay geçersiz: 0 < pay ≤ payda ≤ {MaxShareDenominator} olmalıdır.")));
        }
        // Duplicate group ids are rejected, so a group cannot receive two separate fractions of
        // the same item.
        if (shares.Select(s => s.BillGroupId).Distinct().Count() != shares.Count)
            return Task.FromResult(Result.Failure<BillGroupsView>(
                Error.Validation("Aynı hesap grubuna birden fazla pay verilemez.")));

        return RunAsync(AllocateOperation, saleId, requestId, new { saleId, saleItemId, shares }, requireOpenSale: true,
            async (ledger, _) =>
            {
                var item = await _saleItems.GetByIdAsync(saleItemId, ct).ConfigureAwait(false);
                // The item must belong to this sale. An item id from another sale reports
                // not_found rather than being altered under this sale's lock.
                if (item is null || item.SaleId != saleId)
                    return new Error("not_found", "Adisyon kalemi bulunamadı.");

                if (SystemProducts.IsSystem(item.ProductId))
                    return Error.Conflict("Servis ücreti ve kuver hesap gruplarına otomatik, tutar oranında paylaştırılır; elle paylaştırılamaz.");

                // Every target group is resolved and checked before any write, so an unknown or
                // paid group fails without a partial change.
                var targets = new List<(BillGroup Group, ShareFraction Share)>(shares.Count);
                foreach (var s in shares)
                {
                    var group = ledger.FindGroup(s.BillGroupId);
                    if (group is null) return new Error("not_found", "Hesap grubu bulunamadı.");
                    if (group.IsPaid) return Error.Conflict("Ödenmiş hesap grubundaki kalem değiştirilemez; önce ters işlem gerekir.");
                    targets.Add((group, ShareFraction.Of(s.Numerator, s.Denominator)));
                }

                var affected = new HashSet<Guid>();
                var err = await ledger
                    .ReplaceOpenSharesAsync(item, targets, _session.UserId, affected, ct)
                    .ConfigureAwait(false);

                // System lines are rebalanced only when the share replacement succeeded. They
                // receive the same affected set, so groups changed by either step are settled
                // below.
                if (err is null)
                {
                    var items = await _saleItems.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
                    err = await BillGroupSystemLines.RebalanceAsync(ledger, items, _session.UserId, affected, ct).ConfigureAwait(false);
                }

                // Etkilenen grupların ödeme durumu yeniden değerlendirilir.
                err ??= await ledger.SettleAffectedAsync(affected, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false);

                return err;
            }, ct);
    }

    /// <summary>
    /// Soft-deletes every group of the sale. requireOpenSale is false, so this also runs on sales
    /// that are no longer open. Any paid group blocks the whole reset.
    /// </summary>
    public Task<Result<BillGroupsView>> ResetAsync(Guid saleId, Guid? requestId = null, CancellationToken ct = default)
    {
        return RunAsync(ResetOperation, saleId, requestId, new { saleId }, requireOpenSale: false,
            async (ledger, _) =>
            {
                if (ledger.Groups.Any(g => g.IsPaid))
                    return Error.Conflict("Ödenmiş hesap grubu olan adisyonun grupları sıfırlanamaz.");
                // With no groups the list is empty and the call still runs.
                await _billGroups.SoftDeleteGroupsAsync(ledger.Groups.Select(g => g.Id).ToList(), _session.UserId, ct).ConfigureAwait(false);
                return null;
            }, ct);
    }

    /// <summary>
    /// Bir hesap grubunu öder: tahsilat CloseSale yolundan geçer ve ödeme grup tahsisatına
    /// bağlanır; ödeme (<paramref name="paymentLines"/>) grubun kalan tutarını aşamaz.
    /// </summary>
    public async Task<Result<BillGroupPayResult>> PayAsync(
        Guid saleId, Guid groupId, IReadOnlyList<PaymentDto> paymentLines,
        Guid? requestId = null, CancellationToken ct = default)
    {
        // Same guard as in RunAsync: a request id without an idempotency store fails before any
        // payment work.
        if (requestId is not null && _idempotency is null)
            return Result.Failure<BillGroupPayResult>(Error.Unexpected("İdempotency deposu hazır değil."));

        // A fresh hook per call, because it carries the ledger loaded in ValidateAsync over to
        // ApplyAsync.
        var hook = new GroupPaymentHook(_billGroups, _payments, groupId, _session.UserId, _clock);
        var paid = await _payService.ExecuteCoreAsync(
            saleId, paymentLines, ct, requestId, PayOperation, new { saleId, groupId, paymentLines }, hook).ConfigureAwait(false);
        if (paid.IsFailure)
            return Result.Failure<BillGroupPayResult>(paid.Error);

        // The view is read in a separate read-only transaction after the payment succeeded. If
        // that read fails, the error says the collection was recorded, so the caller does not
        // retry the payment.
        var view = await GetAsync(saleId, ct).ConfigureAwait(false);
        if (view.IsFailure)
            return Result.Failure<BillGroupPayResult>(
                Error.Unexpected("Tahsilat kaydedildi ancak hesap grupları okunamadı."));
        return Result.Success(new BillGroupPayResult(paid.Value, view.Value));
    }

    /// <summary>Bir ödemenin atanmamış kısmını bir ya da birden fazla gruba elle dağıtır.</summary>
    public Task<Result<BillGroupsView>> AssignPaymentAsync(
        Guid saleId, Guid paymentId, IReadOnlyList<PaymentAllocationInput> allocations,
        Guid? requestId = null, CancellationToken ct = default)
    {
        // Validation runs before any transaction. The list must be non-empty and amounts must be
        // positive with at most two decimals (12.345 is rejected). Each group may appear once.
        allocations ??= [];
        if (allocations.Count == 0)
            return Task.FromResult(Result.Failure<BillGroupsView>(Error.Validation("Dağıtılacak tutar yok.")));
        if (allocations.Any(a => a.Amount <= 0 || decimal.Round(a.Amount, 2) != a.Amount))
            return Task.FromResult(Result.Failure<BillGroupsView>(
                Error.Validation("Dağıtılan tutar sıfırdan büyük ve en fazla iki ondalık olmalıdır.")));
        if (allocations.Select(a => a.BillGroupId).Distinct().Count() != allocations.Count)
            return Task.FromResult(Result.Failure<BillGroupsView>(
                Error.Validation("Aynı hesap grubu birden fazla kez verilemez.")));

        return RunAsync(AssignPaymentOperation, saleId, requestId, new { saleId, paymentId, allocations }, requireOpenSale: false,
            async (ledger, sale) =>
            {
                // requireOpenSale is false in RunAsync, and this narrower check admits both Open
                // and PartiallyPaid sales.
                if (sale.Status is not (SaleStatus.Open or SaleStatus.PartiallyPaid))
                    return Error.Conflict("Bu adisyonda ödeme dağıtılamaz.");

                var payments = await _payments.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
                if (payments.FirstOrDefault(p => p.Id == paymentId) is not { } payment)
                    return new Error("not_found", "Ödeme bulunamadı.");
                // available is the part of the payment not yet assigned to any group. Example:
                // payment 100.00 with 60.00 already assigned leaves 40.00, so allocations summing
                // to 40.00 pass and 40.01 fails.
                var available = payment.Amount - ledger.PaymentAllocated(payment.Id);
                if (allocations.Sum(a => a.Amount) > available + PaymentEpsilon)
                    return Error.Validation(
                        $"Dağıtılan tutar ödemenin atanmamış kısmını aşıyor (kalan {Math.Max(0m, available):0.00}).");

                var affected = new HashSet<Guid>();
                // Allocations are written one by one, and each group's remaining amount is checked
                // just before its own write. A later failure returns an error and RunAsync rolls
                // back the earlier writes.
                foreach (var input in allocations)
                {
                    var group = ledger.FindGroup(input.BillGroupId);
                    if (group is null) return new Error("not_found", "Hesap grubu bulunamadı.");
                    if (group.IsPaid) return Error.Conflict("Hesap grubu zaten ödenmiş.");
                    var remaining = ledger.GroupRemaining(group.Id);
                    if (input.Amount > remaining + PaymentEpsilon)
                        return Error.Validation($"'{group.Label}' hesap grubunun kalan tutarı aşılıyor (kalan {remaining:0.00}).");
                    await ledger.AllocatePaymentAsync(payment.Id, group.Id, input.Amount, _session.UserId, ct).ConfigureAwait(false);
                    affected.Add(group.Id);
                }
                // Settling decides whether each touched group is now paid. Its error, or null,
                // becomes the command result.
                return await ledger.SettleAffectedAsync(affected, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false);
            }, ct);
    }

    /// <summary>
    /// Bir ödemenin tüm hesap grubu tahsislerini geri alır; gruplar açık kalır. Ödemenin
    /// ödenmiş herhangi bir gruba tahsisi varsa geri alınmaz: ödenmiş grup değişmez.
    /// </summary>
    public Task<Result<BillGroupsView>> UnassignPaymentAsync(
        Guid saleId, Guid paymentId, Guid? requestId = null, CancellationToken ct = default)
    {
        return RunAsync(UnassignPaymentOperation, saleId, requestId, new { saleId, paymentId }, requireOpenSale: false,
            async (ledger, sale) =>
            {
                if (sale.Status is not (SaleStatus.Open or SaleStatus.PartiallyPaid))
                    return Error.Conflict("Bu adisyonda ödeme tahsisi geri alınamaz.");

                var payments = await _payments.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
                if (payments.FirstOrDefault(p => p.Id == paymentId) is null)
                    return new Error("not_found", "Ödeme bulunamadı.");

                // All allocations of this payment are taken together: if any of them sits on a
                // paid group, none are removed.
                var allocations = ledger.Allocations.Where(a => a.PaymentId == paymentId).ToList();
                if (allocations.Count == 0)
                    return Error.Validation("Ödemenin geri alınacak tahsisi yok.");
                if (allocations.Any(a => ledger.FindGroup(a.BillGroupId)?.IsPaid == true))
                    return Error.Conflict("Ödemenin ödenmiş hesap grubuna tahsisi var; ödenmiş grup değişmez, tahsis geri alınamaz.");

                await _billGroups.SoftDeletePaymentAllocationsAsync(allocations.Select(a => a.Id).ToList(), _session.UserId, ct).ConfigureAwait(false);
                // The in-memory ledger is trimmed too, so SettleAffectedAsync evaluates the groups
                // without the removed allocations.
                ledger.Allocations.RemoveAll(allocations.Contains);

                // Only groups that lost an allocation are re-evaluated.
                var affected = allocations.Select(a => a.BillGroupId).ToHashSet();
                return await ledger.SettleAffectedAsync(affected, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false);
            }, ct);
    }

    /// <summary>
    /// Shared transaction pipeline for group commands. Guards run in a fixed order: request id,
    /// idempotency store, user, sale lock, replay, branch, open status, fiscal state. Only then is
    /// the ledger loaded and the work delegate run.
    /// </summary>
    private async Task<Result<BillGroupsView>> RunAsync(
        string operation,
        Guid saleId,
        Guid? requestId,
        object payload,
        bool requireOpenSale,
        Func<BillGroupLedger, Sale, Task<Error?>> work,
        CancellationToken ct)
    {
        // Guid.Empty is rejected explicitly, while null means the call is not idempotent.
        if (requestId == Guid.Empty)
            return Result.Failure<BillGroupsView>(Error.Validation("İşlem kimliği boş olamaz."));
        if (requestId is not null && _idempotency is null)
            return Result.Failure<BillGroupsView>(Error.Unexpected("İdempotency deposu hazır değil."));
        if (_session.UserId is null)
            return Result.Failure<BillGroupsView>(Error.Validation("Aktif kullanıcı yok."));

        // The payload hash is computed only when a request id is given. Replay compares it to
        // detect the same id reused with different input.
        var payloadHash = requestId is not null ? IdempotencyHasher.Compute(payload) : null;

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Locking the sale row serializes concurrent commands on the same sale for the rest of
            // the transaction.
            var sale = await _sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null)
                return await FailAsync(new Error("not_found", "Adisyon bulunamadı.")).ConfigureAwait(false);

            // Replay girişin hemen ardından, hiçbir değişiklikten önce: aynı anahtar aynı
            // sonucu döner. Şube denetimi replay'den sonra gelir.
            if (requestId is Guid rid)
            {
                var replay = await _idempotency!.TryGetAsync(operation, rid, ct).ConfigureAwait(false);
                if (replay is not null)
                    return await ReplayAndRollbackAsync(replay, payloadHash!, ct).ConfigureAwait(false);
            }

            var branchError = SaleBranchGuard.Check(sale, _session.BranchId);
            if (branchError is not null)
                return await FailAsync(branchError).ConfigureAwait(false);

            // Only create and allocate demand an Open sale. The other operations apply their own
            // status rules inside the delegate.
            if (requireOpenSale && sale.Status != SaleStatus.Open)
                return await FailAsync(Error.Conflict("Adisyon açık değil; hesap grupları değiştirilemez.")).ConfigureAwait(false);

            // Aktif mali fişi olan adisyon bu akışta değişmez.
            var fiscalError = await FiscalSaleGuard.EnsureNoActiveAsync(_fiscalTransactions, sale.Id, ct).ConfigureAwait(false);
            if (fiscalError is not null)
                return await FailAsync(fiscalError).ConfigureAwait(false);

            // The ledger is loaded for update only after every guard has passed. The delegate
            // mutates this instance and reads from it.
            var ledger = await BillGroupLedger.LoadAsync(_billGroups, saleId, forUpdate: true, ct).ConfigureAwait(false);

            var error = await work(ledger, sale).ConfigureAwait(false);
            if (error is not null)
                return await FailAsync(error).ConfigureAwait(false);

            // The request id is recorded in the same transaction as the changes, so both commit or
            // roll back together.
            if (requestId is Guid newRequestId)
                await _idempotency!.RecordAsync(operation, newRequestId, payloadHash!, saleId, ct, _session.UserId).ConfigureAwait(false);

            // The view is built before the commit, inside the same transaction, so it shows the
            // changes just made.
            var view = await BuildViewAsync(sale, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(view);
        }
        catch (DbException ex) when (ex.SqlState == "23505" && requestId is Guid replayKeyId && IdempotencyConstraint.IsViolation(ex))
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            await _uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
            var replay = await _idempotency!.TryGetAsync(operation, replayKeyId, CancellationToken.None).ConfigureAwait(false);
            if (replay is null)
            {
                await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                return Result.Failure<BillGroupsView>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
            }

            return await ReplayAndRollbackAsync(replay, payloadHash!, CancellationToken.None).ConfigureAwait(false);
        }
        catch (DbException ex) when (ex.SqlState is "23514" or "23505")
        {
            _logger.LogWarning(ex, "Hesap grubu komutu DB denetimine takıldı: {Operation} {SaleId}", operation, saleId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<BillGroupsView>(Error.Conflict(
                "Hesap grupları eşzamanlı değişti ya da tahsis kuralı ihlal edildi; yeniden deneyin."));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Hesap grubu komutu başarısız: {Operation} {SaleId}", operation, saleId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<BillGroupsView>(Error.Unexpected("Hesap grubu işlemi tamamlanamadı. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>
    /// Used for every early exit after BeginAsync, so the transaction never stays open on a failure
    /// path.
    /// </summary>
    private async Task<Result<BillGroupsView>> FailAsync(Error error)
    {
        await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        return Result.Failure<BillGroupsView>(error);
    }

    /// <summary>
    /// Rebuilds the view from the sale stored in the record, so a replay returns the sale's current
    /// state, not a snapshot from the first run. The finally block always rolls back, also on hash
    /// mismatch.
    /// </summary>
    private async Task<Result<BillGroupsView>> ReplayAndRollbackAsync(IdempotencyRecord replay, string payloadHash, CancellationToken ct)
    {
        try
        {
            if (replay.PayloadHash != payloadHash)
                return Result.Failure<BillGroupsView>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
            var sale = await _sales.GetByIdAsync(replay.ResultId, ct).ConfigureAwait(false);
            if (sale is null)
                return Result.Failure<BillGroupsView>(new Error("not_found", "Adisyon bulunamadı."));
            return Result.Success(await BuildViewAsync(sale, ct).ConfigureAwait(false));
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The new group is inserted and also added to ledger.Groups, so later ledger calls in the same
    /// command, such as share replacement and settling, see it.
    /// </summary>
    private async Task<BillGroup> NewGroupAsync(BillGroupLedger ledger, Guid saleId, string label, short? seatNo, int sortOrder, CancellationToken ct)
    {
        var group = new BillGroup
        {
            Id = Guid.NewGuid(),
            SaleId = saleId,
            Label = label,
            SeatNo = seatNo,
            SortOrder = sortOrder,
            Status = "Open",
            CreatedBy = _session.UserId,
            UpdatedBy = _session.UserId
        };
        await _billGroups.InsertGroupAsync(group, ct).ConfigureAwait(false);
        ledger.Groups.Add(group);
        return group;
    }

    /// <summary>
    /// Given labels are used by index. Otherwise the default label number is labelBase + index + 1,
    /// for example labelBase 2 and index 0 give person 3.
    /// </summary>
    private static string LabelAt(IReadOnlyList<string>? labels, int index, int labelBase)
        => labels is { Count: > 0 } ? labels[index] : $"Kişi {labelBase + index + 1}";

    /// <summary>
    /// Checks a create request without database access: allowed modes, label count and length,
    /// label count against count, and group-count range.
    /// </summary>
    private static Error? ValidateCreate(string? mode, int? count, IReadOnlyList<string>? labels)
    {
        if (mode is not ("manual" or "equal" or "seat"))
            return Error.Validation("Bölme biçimi manual, equal ya da seat olmalıdır.");

        if (labels is { Count: > 0 })
        {
            if (labels.Count > MaxActiveGroups)
                return Error.Validation($"En fazla {MaxActiveGroups} hesap grubu kurulabilir.");
            // Labels arrive trimmed, so a label made only of spaces has length 0 and is rejected.
            if (labels.Any(l => l.Length is 0 or > MaxLabelLength))
                return Error.Validation($"Grup etiketi 1-{MaxLabelLength} karakter olmalıdır.");
            if (count is not null && count.Value != labels.Count)
                return Error.Validation("Grup sayısı ile etiket sayısı uyuşmuyor.");
        }

        // Koltuk modunda sayı gerekmez; grup sayısı koltuk sayısından gelir.
        if (mode is "seat") return null;

        // Example: equal with count 1 fails (minimum 2), manual with count 1 passes, and three
        // labels with count 4 fail earlier on mismatch.
        var n = labels is { Count: > 0 } ? labels.Count : count;
        if (n is null)
            return Error.Validation("Grup sayısı (count) ya da etiketler (labels) verilmelidir.");
        var min = mode == "equal" ? 2 : 1;
        if (n.Value < min || n.Value > MaxActiveGroups)
            return Error.Validation($"Grup sayısı {min} ile {MaxActiveGroups} arasında olmalıdır.");
        return null;
    }

    /// <summary>
    /// Loads items, payments and the ledger without locks. Inside RunAsync it runs in the command's
    /// transaction, so it sees uncommitted changes made there.
    /// </summary>
    private async Task<BillGroupsView> BuildViewAsync(Sale sale, CancellationToken ct)
    {
        var items = await _saleItems.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
        var payments = await _payments.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
        var ledger = await BillGroupLedger.LoadAsync(_billGroups, sale.Id, forUpdate: false, ct).ConfigureAwait(false);
        var itemById = items.ToDictionary(i => i.Id);

        var groups = new List<BillGroupView>();
        foreach (var g in ledger.Groups.OrderBy(g => g.SortOrder))
        {
            // Each group's remaining amount is floored at zero, so an overpaid group shows 0
            // rather than a negative balance.
            var total = ledger.GroupTotal(g.Id);
            var paid = ledger.GroupPaid(g.Id);
            var lines = ledger.Shares.Where(s => s.BillGroupId == g.Id)
                .Select(s =>
                {
                    // A share whose item is not in the list is still shown, with line number 0 and
                    // an empty name.
                    itemById.TryGetValue(s.SaleItemId, out var it);
                    return new BillGroupItemView(
                        s.SaleItemId, it?.LineNumber ?? 0, it?.ProductNameSnapshot ?? string.Empty, it?.SeatNo,
                        s.ShareNumerator, s.ShareDenominator, s.AllocatedQuantity, s.AllocatedNet, s.AllocatedDiscount, s.AllocatedTax, s.AllocatedGross);
                })
                .OrderBy(l => l.LineNumber)
                .ToList();
            var allocatedPayments = ledger.Allocations.Where(a => a.BillGroupId == g.Id).Select(a => a.PaymentId).Distinct().ToList();
            groups.Add(new BillGroupView(
                g.Id, g.Label, g.SeatNo, g.SortOrder, g.Status, total, paid, Math.Max(0m, total - paid),
                g.PaidAtUtc, g.RowVersion, lines, allocatedPayments));
        }

        var unallocated = new List<UnallocatedItemView>();
        foreach (var item in items.OrderBy(i => i.LineNumber))
        {
            // Items fully covered by shares are omitted. The rest report the remaining fraction
            // and the line amounts minus the summed amounts of existing shares.
            var remainingShare = ShareFraction.One - ledger.AllocatedFraction(item.Id);
            if (remainingShare.Sign <= 0) continue;
            var allocatedAmounts = ledger.SharesOf(item.Id).Aggregate(LineShareAmounts.Zero, (acc, s) => acc + BillGroupLedger.Amounts(s));
            var remaining = LineShareAmounts.FromLine(item) - allocatedAmounts;
            // A remaining fraction that does not fit in Int32 is reported as 0/1, while the amount
            // fields still carry the remainder.
            if (!remainingShare.TryToInt32(out var num, out var den))
            {
                num = 0;
                den = 1;
            }
            unallocated.Add(new UnallocatedItemView(
                item.Id, item.LineNumber, item.ProductNameSnapshot, item.SeatNo, item.Quantity, item.LineTotal,
                num, den,
                remaining.Quantity, remaining.Net, remaining.Discount, remaining.Tax, remaining.Gross));
        }

        // Lists payments whose unassigned part exceeds half a cent, with the assigned and
        // unassigned amounts.
        var unallocatedPayments = payments
            .Select(p => (Payment: p, Allocated: ledger.PaymentAllocated(p.Id)))
            .Where(x => x.Payment.Amount - x.Allocated > PaymentEpsilon)
            .Select(x => new UnallocatedPaymentView(
                x.Payment.Id, x.Payment.Method.ToString(), x.Payment.Amount, x.Allocated, x.Payment.Amount - x.Allocated, x.Payment.ReceivedAtUtc))
            .ToList();

        // The sale-level remaining amount is floored at zero, like the group amounts.
        return new BillGroupsView(
            sale.Id,
            sale.Status.ToString(),
            sale.GrandTotal,
            sale.PaidTotal,
            Math.Max(0m, sale.GrandTotal - sale.PaidTotal),
            sale.RowVersion,
            groups,
            unallocated,
            unallocatedPayments);
    }

    /// <summary>
    /// Hesap grubu ödemesini tahsilattan önce doğrular ve eklenen ödemeleri gruba tahsis eder.
    /// </summary>
    private sealed class GroupPaymentHook : IPaymentSettlementHook
    {
        private readonly IBillGroupRepository _repo;
        private readonly IPaymentRepository _paymentRepo;
        private readonly Guid _groupId;
        private readonly Guid? _actorUserId;
        private readonly IClock _clock;
        private BillGroupLedger? _ledger;

        public GroupPaymentHook(IBillGroupRepository repo, IPaymentRepository paymentRepo, Guid groupId, Guid? actorUserId, IClock clock)
        {
            _repo = repo;
            _paymentRepo = paymentRepo;
            _groupId = groupId;
            _actorUserId = actorUserId;
            _clock = clock;
        }

        public async Task<Error?> ValidateAsync(Sale sale, IReadOnlyList<PaymentDto> paymentLines, CancellationToken ct)
        {
            // The ledger is loaded for update and cached in the field for ApplyAsync.
            var ledger = _ledger = await BillGroupLedger.LoadAsync(_repo, sale.Id, forUpdate: true, ct).ConfigureAwait(false);
            var group = ledger.FindGroup(_groupId);
            if (group is null) return new Error("not_found", "Hesap grubu bulunamadı.");
            if (group.IsPaid) return Error.Conflict("Hesap grubu zaten ödenmiş.");

            // Gruplara dağıtılmamış ödeme varken grup ödemesi reddedilir.
            var adisyonPayments = await _paymentRepo.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
            // Any payment on the sale with more than half a cent unassigned blocks group payment,
            // so group balances never ignore money already taken.
            if (adisyonPayments.Any(p => p.Amount - ledger.PaymentAllocated(p.Id) > PaymentEpsilon))
                return Error.Conflict("Adisyonda hesap gruplarına atanmamış ödeme var; önce bu ödemeyi gruplara dağıtın.");

            var remaining = ledger.GroupRemaining(_groupId);
            // A group with at most half a cent left counts as settled and accepts no payment.
            if (remaining <= PaymentEpsilon)
                return Error.Validation("Hesap grubunda tahsil edilecek tutar yok.");
            // Example: with 30.00 remaining, lines of 20.00 and 10.00 pass, while 20.00 and 10.01
            // fail.
            if (paymentLines.Sum(p => p.Amount) > remaining + PaymentEpsilon)
                return Error.Validation($"Ödeme hesap grubunun kalan tutarını aşıyor (kalan {remaining:0.00}).");
            return null;
        }

        /// <summary>
        /// Assigns each inserted payment in full to the group, then settles the group. ApplyAsync
        /// returns no Error, so a settlement error is thrown as an exception instead.
        /// </summary>
        public async Task ApplyAsync(Sale sale, IReadOnlyList<Payment> insertedPayments, CancellationToken ct)
        {
            var ledger = _ledger ?? throw new InvalidOperationException("Grup ödemesi doğrulanmadan uygulanamaz.");
            foreach (var p in insertedPayments)
                await ledger.AllocatePaymentAsync(p.Id, _groupId, p.Amount, _actorUserId, ct).ConfigureAwait(false);
            var error = await ledger.SettleAffectedAsync(new HashSet<Guid> { _groupId }, _actorUserId, _clock.UtcNow, ct).ConfigureAwait(false);
            if (error is not null)
                throw new InvalidOperationException(error.Message);
        }
    }
}
