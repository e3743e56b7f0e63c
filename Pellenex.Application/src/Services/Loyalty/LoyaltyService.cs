/*
 * Runs the loyalty and consent side of sales: program settings, an append-only consent register,
 * spending points as a sale discount, removing non-manual discounts, manager point adjustments,
 * point expiry, period reports and personal-data erasure. Every write path opens a ReadCommitted
 * unit of work. It commits on success, and it rolls back through FailAsync or its catch block, so
 * a call lands all of its rows or none. Sale commands all pass through ExecuteSaleCommandAsync.
 * That method locks the sale, refuses while a fiscal transaction is active, runs the command body,
 * refreshes service charges and rejects results below the paid total. Reads go through ReadAsync,
 * which always rolls back. When a request id and an idempotency store are both present, a content
 * hash stored under the operation key decides whether the call replays the earlier outcome or
 * returns Conflict.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Fiscal;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Common;
using Pellenex.Domain.Loyalty;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Loyalty;

/// <summary>
/// Sadakat ve puan motoru: müşteriye adisyon üzerinden puan harcatma, izin sicili,
/// puan düzeltme, süre dolumu, raporlama ve KVKK kişisel veri silme. Yazımlar tek
/// transaction içinde yapılır; request_id verilen işlemler idempotenttir (aynı
/// request_id ile yeniden gönderim çift kayıt üretmez).
/// </summary>
public sealed partial class LoyaltyService
{
    // --- Operation anahtarları (adisyon komutları, idempotency.operation kodları) ---
    public const string RedeemOperation = "loyalty.redeem";
    /// <summary>
    /// Each key is passed together with the request id to the idempotency store, so a request id is
    /// matched only within its own operation and the same id reused for another operation is not a
    /// replay.
    /// </summary>
    public const string AttachOperation = "loyalty.attach_customer";
    public const string RemoveOperation = "loyalty.remove_discounts";
    public const string ConsentOperation = "loyalty.consent";
    public const string AdjustOperation = "loyalty.adjust";
    public const string EraseOperation = "customer.erase_personal_data";

    /// <summary>Kişisel verisi silinen müşteriye yazılan ad.</summary>
    public const string ErasedCustomerName = "Silinmiş müşteri";

    /// <summary>Silme sırasında geri çekilen izin kayıtlarının metin sürümü.</summary>
    public const string ErasureConsentTextVersion = "KVKK-SILME";

    /// <summary>Açık bakiyesi olan müşterinin silinmesi reddedilirken dönen mesaj.</summary>
    public const string ErasureOpenBalanceMessage = "Açık hesap (veresiye) bakiyesi kapanmadan kişisel veri silinemez.";

    /// <summary>Hesap grubu kurulu adisyonda iskonto reddedilirken dönen mesaj.</summary>
    public const string BillGroupsBlockMessage = "Hesap grupları kurulu; iskonto için önce grupları sıfırlayın.";

    /// <summary>
    /// İşlem adisyon toplamını tahsil edilmiş tutarın altına düşürdüğünde dönen mesaj.
    /// </summary>
    public const string BelowPaidTotalMessage = "İşlem adisyon toplamını tahsil edilmiş tutarın altına düşürüyor; uygulanamaz.";

    /// <summary>
    /// Bakiye önbelleği ile defter toplamı arasındaki izin verilen fark.
    /// </summary>
    internal const decimal BalanceTolerance = 0.005m;

    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly ICustomerRepository _customers;
    private readonly ILoyaltyLedgerRepository _ledger;
    private readonly ILoyaltyProgramRepository _programs;
    private readonly ICustomerConsentRepository _consents;
    private readonly ISaleDiscountRepository _discounts;
    private readonly ICampaignRepository _campaigns;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<LoyaltyService> _logger;
    /// <summary>
    /// These four are optional constructor arguments. Idempotency is skipped when _idempotency is
    /// null, bill groups never block when _billGroups is null, and service charges are refreshed
    /// only when _serviceCharges is set.
    /// </summary>
    private readonly IFiscalTransactionRepository? _fiscalTransactions;
    private readonly IIdempotencyStore? _idempotency;
    private readonly IBillGroupRepository? _billGroups;
    private readonly LoyaltyLedgerHooks _hooks;
    private readonly ServiceChargeSync? _serviceCharges;

    /// <summary>
    /// The last four parameters default to null so callers can build the service without supplying
    /// them.
    /// </summary>
    public LoyaltyService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ISaleItemRepository items,
        ICustomerRepository customers,
        ILoyaltyLedgerRepository ledger,
        ILoyaltyProgramRepository programs,
        ICustomerConsentRepository consents,
        ISaleDiscountRepository discounts,
        ICampaignRepository campaigns,
        IPosSession session,
        IClock clock,
        ILogger<LoyaltyService> logger,
        IIdempotencyStore? idempotency = null,
        IBillGroupRepository? billGroups = null,
        IFiscalTransactionRepository? fiscalTransactions = null,
        ServiceChargeSync? serviceCharges = null)
    {
        _serviceCharges = serviceCharges;
        _uow = uow;
        _sales = sales;
        _items = items;
        _customers = customers;
        _ledger = ledger;
        _programs = programs;
        _consents = consents;
        _discounts = discounts;
        _campaigns = campaigns;
        _session = session;
        _clock = clock;
        _logger = logger;
        _idempotency = idempotency;
        _billGroups = billGroups;
        _fiscalTransactions = fiscalTransactions;
        // The hooks object is built from the same ledger, program, consent, clock and session
        // instances that this service uses, so redemption and reversal writes made through it work
        // on the same collaborators.
        _hooks = new LoyaltyLedgerHooks(ledger, programs, consents, clock, session);
    }

    #region Program yönetimi

    /// <summary>Kapsamın programını okur (kayıt yoksa pasif varsayılan döner).</summary>
    public Task<Result<LoyaltyProgramView>> GetProgramAsync(
        Guid? branchId, CancellationToken ct = default)
        => ReadAsync<LoyaltyProgramView>(async () =>
        {
            var program = await _programs.GetByScopeAsync(branchId, ct).ConfigureAwait(false);
            // When the scope has no stored program, a default view is returned positionally: 0.1
            // points per TRY, 0.10 TRY per point, minimum 0, max ratio 1.00, no expiry, inactive
            // and Configured false. Callers can tell it from a saved row by that last flag.
            return Result.Success(program is null
                ? new LoyaltyProgramView(null, branchId, 0.1m, 0.10m, 0, 1.00m, null, false, false)
                : ToView(program));
        }, ct);

    /// <summary>Kapsamın kaydını oluştur/güncelle (kapsam başına TAM olarak bir kayıt; upsert).</summary>
    public async Task<Result<LoyaltyProgramView>> SaveProgramAsync(
        LoyaltyProgramInput input, CancellationToken ct = default)
    {
        // All validation runs before any transaction is opened. The accepted ranges are: earn rate
        // 0 to 100 inclusive, point value above 0 up to 1000, minimum redemption 0 or more, and
        // max ratio above 0 up to 1. A ratio of 1.00 lets the whole bill be paid with points.
        if (input.EarnPointsPerTry < 0m || input.EarnPointsPerTry > 100m)
        {
            return Result.Failure<LoyaltyProgramView>(
                Error.Validation("TL başına puan 0 ile 100 arasında olmalıdır."));
        }

        if (input.RedeemTryPerPoint <= 0m || input.RedeemTryPerPoint > 1000m)
        {
            return Result.Failure<LoyaltyProgramView>(
                Error.Validation("Puan değeri sıfırdan büyük olmalıdır."));
        }

        if (input.MinRedeemPoints < 0)
        {
            return Result.Failure<LoyaltyProgramView>(
                Error.Validation("En az kullanım puanı negatif olamaz."));
        }

        if (input.MaxRedeemRatio <= 0m || input.MaxRedeemRatio > 1m)
        {
            return Result.Failure<LoyaltyProgramView>(
                Error.Validation("Puanla ödenebilecek oran %1 ile %100 arasında olmalıdır."));
        }

        // The property pattern only tests a value that is present. A null ExpireMonths passes, and
        // ExpireAsync treats null as nothing to expire.
        if (input.ExpireMonths is { } months && (months < 1 || months > 120))
        {
            return Result.Failure<LoyaltyProgramView>(
                Error.Validation("Süre dolumu 1-120 ay olmalıdır."));
        }

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var now = _clock.UtcNow;
            // The upsert is keyed on scope. GetByScopeAsync looks up the row for this branch id,
            // which may be null. Only a newly created row gets an Id and the Created fields, so an
            // update keeps its original creator and creation time.
            var program = await _programs.GetByScopeAsync(input.BranchId, ct).ConfigureAwait(false);
            var isNew = program is null;
            program ??= new LoyaltyProgram
            {
                Id = Guid.NewGuid(),
                BranchId = input.BranchId,
                CreatedAtUtc = now,
                CreatedBy = _session.UserId,
            };

            program.EarnPointsPerTry = input.EarnPointsPerTry;
            program.RedeemTryPerPoint = input.RedeemTryPerPoint;
            program.MinRedeemPoints = input.MinRedeemPoints;
            program.MaxRedeemRatio = input.MaxRedeemRatio;
            program.ExpireMonths = input.ExpireMonths;
            program.IsActive = input.IsActive;
            program.UpdatedAtUtc = now;
            program.UpdatedBy = _session.UserId;

            // isNew was captured before ??= replaced the null, so it still tells an insert from an
            // update.
            if (isNew)
            {
                await _programs.InsertAsync(program, ct).ConfigureAwait(false);
            }
            else
            {
                await _programs.UpdateAsync(program, ct).ConfigureAwait(false);
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ToView(program));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sadakat programı kaydedilemedi.");
            // The rollback uses CancellationToken.None so that a cancelled caller token, which may
            // be why the try failed, cannot also abort the rollback.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<LoyaltyProgramView>(
                Error.Unexpected("Sadakat programı kaydedilemedi."));
        }
    }

    #endregion

    #region İzin sicili (KVKK md. 5 hukuki sebep)

    /// <summary>
    /// Müşterinin izin kaydını append-only sicile yazar; güncel izin, aynı amacın
    /// en son kaydıdır.
    ///
    /// <paramref name="requestId"/> verilirse idempotenttir: aynı request_id
    /// + aynı içerik → önceki kayıt aynen döner; aynı request_id + farklı içerik → Conflict.
    /// </summary>
    public async Task<Result<ConsentView>> RecordConsentAsync(
        Guid customerId, ConsentInput input, Guid? requestId = null, CancellationToken ct = default)
    {
        // Only an explicit Guid.Empty is refused. A null requestId compares unequal to it and
        // simply turns idempotency off for this call.
        if (requestId == Guid.Empty)
        {
            return Result.Failure<ConsentView>(Error.Validation("İşlem kimliği boş olamaz."));
        }

        if (!ConsentPurposes.IsKnown(input.Purpose))
        {
            return Result.Failure<ConsentView>(
                Error.Validation("İzin amacı Loyalty, MarketingSms ya da MarketingEmail olmalıdır."));
        }

        if (!ConsentSources.IsKnown(input.Source))
        {
            return Result.Failure<ConsentView>(
                Error.Validation("İzin kaynağı Pos, Garson ya da Import olmalıdır."));
        }

        // Trimming happens before both the length check and the hash, so " v2 " and "v2" count as
        // the same content on replay. A whitespace-only version trims to empty and fails the 1 to
        // 40 check.
        var textVersion = input.TextVersion?.Trim() ?? string.Empty;
        if (textVersion.Length is < 1 or > 40)
        {
            return Result.Failure<ConsentView>(
                Error.Validation("İzin metni sürümü zorunludur (en fazla 40 karakter)."));
        }

        // Hash tüm istek içeriğinden: aynı request_id + aynı içerik = replay,
        // içerik farklıysa Conflict.
        var hash = requestId.HasValue && _idempotency is not null
            ? IdempotencyHasher.Compute(new
            {
                CustomerId = customerId,
                input.Purpose,
                input.Granted,
                TextVersion = textVersion,
                input.Source,
            })
            : null;

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The customer must exist before the replay lookup runs. A replay for a customer id
            // that is no longer found therefore returns NotFound rather than the stored result.
            var customer = await _customers.GetByIdAsync(customerId, ct).ConfigureAwait(false);
            if (customer is null)
            {
                return await FailAsync<ConsentView>(Error.NotFound("Müşteri"), ct).ConfigureAwait(false);
            }

            if (requestId.HasValue && _idempotency is not null)
            {
                var replay = await _idempotency.TryGetAsync(ConsentOperation, requestId.Value, ct)
                    .ConfigureAwait(false);
                if (replay is not null)
                {
                    // A hash mismatch means the same request id came with a different customer,
                    // purpose, grant flag, trimmed text version or source.
                    if (replay.PayloadHash != hash)
                    {
                        return await FailAsync<ConsentView>(
                            Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"), ct)
                            .ConfigureAwait(false);
                    }

                    // A matching replay looks up the consent row whose id was stored as ResultId
                    // in the customer's history. If that row is not found, the call reports
                    // NotFound instead of inserting again. The transaction is rolled back because
                    // nothing was written.
                    var history = await _consents.ListByCustomerAsync(customerId, ct).ConfigureAwait(false);
                    var previous = history.FirstOrDefault(c => c.Id == replay.ResultId);
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return previous is null
                        ? Result.Failure<ConsentView>(Error.NotFound("İzin kaydı"))
                        : Result.Success(ToView(previous));
                }
            }

            // Every call appends a new row and none is updated. Withdrawing consent is therefore a
            // new row with Granted false.
            var consent = new CustomerConsent
            {
                Id = Guid.NewGuid(),
                CustomerId = customerId,
                Purpose = input.Purpose,
                Granted = input.Granted,
                TextVersion = textVersion,
                Source = input.Source,
                RecordedBy = _session.UserId,
                RecordedAtUtc = _clock.UtcNow,
                RequestId = requestId,
            };
            await _consents.InsertAsync(consent, ct).ConfigureAwait(false);

            // The idempotency record is written only after the insert succeeded and before commit.
            // It stores the new consent id, which is the ResultId the replay path later searches
            // for.
            if (requestId.HasValue && _idempotency is not null)
            {
                await _idempotency.RecordAsync(
                    ConsentOperation, requestId.Value, hash!, consent.Id, ct).ConfigureAwait(false);
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation(
                "Müşteri izni kaydedildi: {CustomerId} {Purpose}={Granted} ({Version})",
                customerId, consent.Purpose, consent.Granted, consent.TextVersion);
            return Result.Success(ToView(consent));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Müşteri izni kaydedilemedi: {CustomerId}", customerId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<ConsentView>(Error.Unexpected("İzin kaydedilemedi."));
        }
    }

    /// <summary>Müşterinin bakiyesi, izinleri ve defter geçmişi (pencere yönetimi için).</summary>
    public Task<Result<CustomerLoyaltyView>> GetCustomerAsync(
        Guid customerId, int ledgerLimit = 200, CancellationToken ct = default)
        => ReadAsync<CustomerLoyaltyView>(async () =>
        {
            var customer = await _customers.GetByIdAsync(customerId, ct).ConfigureAwait(false);
            if (customer is null)
            {
                return Result.Failure<CustomerLoyaltyView>(Error.NotFound("Müşteri"));
            }

            var balance = await _ledger.GetBalanceAsync(customerId, ct).ConfigureAwait(false);
            var history = await _consents.ListByCustomerAsync(customerId, ct).ConfigureAwait(false);
            // History is grouped by purpose and the first row of each group is taken as current.
            // That row is the latest record only if ListByCustomerAsync returns rows newest first.
            // The result is sorted ordinally by purpose to give a stable order.
            var current = history
                .GroupBy(c => c.Purpose)
                .Select(g => g.First())
                .OrderBy(c => c.Purpose, StringComparer.Ordinal)
                .ToList();
            // ledgerLimit is clamped to 1 to 1000. A value of 0 or less still asks for one entry,
            // and 5000 asks for at most 1000.
            var ledger = await _ledger.ListByCustomerAsync(customerId, Math.Clamp(ledgerLimit, 1, 1000), ct)
                .ConfigureAwait(false);

            // The loyalty flag is true only when the current Loyalty row is granted. Both the
            // current rows and the full history are returned so a window can show each.
            return Result.Success(new CustomerLoyaltyView(
                customer.Id,
                customer.Name,
                balance,
                current.Any(c => c.Purpose == ConsentPurposes.Loyalty && c.Granted),
                current.Select(ToView).ToList(),
                history.Select(ToView).ToList(),
                ledger.Select(e => new LedgerEntryView(
                    e.Id, e.EntryType, e.Points, e.Amount, e.SaleId, e.RefundId,
                    e.CampaignId, e.Reason, e.CreatedAtUtc, e.CreatedBy)).ToList()));
        }, ct);

    #endregion

    #region Adisyon sadakat komutları

    /// <summary>
    /// Adisyonun sadakat görünümü — müşteri, bakiye, aktif program, adisyonun
    /// iskontoları ve kullanılabilecek en fazla puan. Salt okumadır.
    /// </summary>
    public Task<Result<SaleLoyaltyView>> GetSaleAsync(Guid saleId, CancellationToken ct = default)
        => ReadAsync<SaleLoyaltyView>(async () =>
        {
            // This runs inside ReadAsync, which rolls back afterwards, so building the view never
            // persists anything.
            var sale = await _sales.GetByIdAsync(saleId, ct).ConfigureAwait(false);
            return sale is null
                ? Result.Failure<SaleLoyaltyView>(Error.NotFound("Adisyon"))
                : Result.Success(await BuildSaleViewAsync(sale, ct).ConfigureAwait(false));
        }, ct);

    /// <summary>
    /// Adisyona müşteri bağla (<paramref name="customerId"/> null = çıkar).
    /// Yalnız açık adisyonda; puan kullanılmış ya da ödeme alınmış adisyonda
    /// müşteri değiştirilemez.
    /// </summary>
    public Task<Result<SaleLoyaltyView>> AttachCustomerAsync(
        Guid saleId, Guid? customerId, Guid? requestId = null, CancellationToken ct = default)
        => ExecuteSaleCommandAsync(
            AttachOperation,
            saleId,
            requestId,
            new { SaleId = saleId, CustomerId = customerId },
            async sale =>
            {
            // The body returns null for success and an Error to abort. ExecuteSaleCommandAsync
            // turns a returned Error into a rollback of everything written inside the transaction.
            if (sale.Status != SaleStatus.Open)
            {
                return Error.Conflict("Adisyon açık değil; müşteri değiştirilemez.");
            }

            // Re-attaching the same customer, or detaching from a sale that has none, changes
            // nothing but still succeeds. The outer frame still runs its fiscal, service-charge
            // and paid-total checks on the sale.
            if (sale.CustomerId == customerId)
            {
                return null;
            }

            // Only a new customer is looked up and checked for IsActive. Passing null detaches
            // without any customer check.
            if (customerId is { } newCustomerId)
            {
                var customer = await _customers.GetByIdAsync(newCustomerId, ct).ConfigureAwait(false);
                if (customer is null)
                {
                    return Error.NotFound("Müşteri");
                }

                if (!customer.IsActive)
                {
                    return Error.Unprocessable("Müşteri pasif.");
                }
            }

            // A loyalty discount spent the current customer's points, so the customer cannot
            // change until RemoveDiscountsAsync has removed that discount and reversed the
            // redemption.
            var existing = await _discounts.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
            if (existing.Any(d => d.Kind == SaleDiscountKind.Loyalty))
            {
                return Error.Conflict(
                    "Puan kullanılmış adisyonun müşterisi değiştirilemez; önce iskontoyu kaldırın.");
            }

            // The payment rule applies only when a customer is already attached. A paid sale with
            // no customer can still get one, but the existing customer of a paid sale can be
            // neither swapped nor removed.
            if (sale.CustomerId is not null && sale.PaidTotal > 0m)
            {
                return Error.Conflict(
                    "Ödeme alınmış adisyonun müşterisi değiştirilemez.");
            }

            sale.CustomerId = customerId;
            sale.UpdatedBy = _session.UserId;
            await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);
            return null;
            },
            ct);

    /// <summary>
    /// Puan kullan — adisyonun kalemlerine dağıtılan Loyalty iskontosu oluştur
    /// (adisyon borcunu düşürür). Müşterinin bakiye kilidi alınır; bakiye, minimum
    /// kullanım ve adisyon tutarının üst sınırı kilit altında yeniden doğrulanır.
    /// </summary>
    public Task<Result<SaleLoyaltyView>> RedeemAsync(
        Guid saleId, int points, Guid? requestId = null, CancellationToken ct = default)
    {
        // Non-positive points are rejected here, before the frame opens a transaction or locks the
        // sale.
        if (points <= 0)
        {
            return Task.FromResult(Result.Failure<SaleLoyaltyView>(
                Error.Validation("Kullanılacak puan sıfırdan büyük olmalıdır.")));
        }

        return ExecuteSaleCommandAsync(
            RedeemOperation,
            saleId,
            requestId,
            new { SaleId = saleId, Points = points },
            async sale =>
            {
                // Each check returns the first failure it finds, in this order: open status,
                // attached customer, no bill groups, no earlier loyalty discount (so at most one
                // per sale), an active program for the sale's branch, and an existing active
                // customer.
                if (sale.Status != SaleStatus.Open)
                {
                    return Error.Conflict("Adisyon açık değil; puan kullanılamaz.");
                }

                if (sale.CustomerId is not Guid customerId)
                {
                    return Error.Unprocessable("Adisyona müşteri bağlı değil.");
                }

                var blocked = await BillGroupsBlockAsync(sale.Id, ct).ConfigureAwait(false);
                if (blocked is not null)
                {
                    return blocked;
                }

                var existing = await _discounts.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
                if (existing.Any(d => d.Kind == SaleDiscountKind.Loyalty))
                {
                    return Error.Conflict("Bu adisyonda puan zaten kullanıldı.");
                }

                var program = await _programs.GetActiveAsync(sale.BranchId, ct).ConfigureAwait(false);
                if (program is null)
                {
                    return Error.Unprocessable("Sadakat programı aktif değil.");
                }

                var customer = await _customers.GetByIdAsync(customerId, ct).ConfigureAwait(false);
                if (customer is null || !customer.IsActive)
                {
                    return Error.Unprocessable("Müşteri bulunamadı veya pasif.");
                }

                // The customer's ledger lock is taken before the balance is read. Two redemptions
                // for the same customer on different sales therefore cannot both pass
                // ValidateRedeem against the same balance. The sale itself is already locked by
                // the frame.
                await _ledger.LockCustomerAsync(customerId, ct).ConfigureAwait(false);
                var balance = await _ledger.GetBalanceAsync(customerId, ct).ConfigureAwait(false);
                // ValidateRedeem returns a rejection message, or null when the redemption is
                // allowed. It receives the bill's grand and paid totals and the program, the same
                // inputs BuildSaleViewAsync passes to MaxRedeemPoints for the offered maximum.
                var rejection = LoyaltyMath.ValidateRedeem(points, balance, sale.GrandTotal, sale.PaidTotal, program);
                if (rejection is not null)
                {
                    return Error.Unprocessable(rejection);
                }

                // The amount is the TRY value of the points at the program rate, and it must fit
                // within the sum of the discountable line totals. For example, 40 TRY against
                // discountable lines that total 30 TRY is refused even when the balance and ratio
                // allow it.
                var amount = LoyaltyMath.RedeemAmount(points, program.RedeemTryPerPoint);
                var items = await _items.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
                var discountable = SaleDiscountApplier.Discountable(items);
                if (discountable.Sum(i => i.LineTotal) < amount)
                {
                    return Error.Unprocessable(
                        "İskonto uygulanabilecek kalem tutarı yetersiz.");
                }

                // ApplyAsync spreads the amount over the discountable items and returns per-line
                // shares. These are stored on the discount record that RemoveAsync later receives.
                var lines = await SaleDiscountApplier.ApplyAsync(
                    sale, items, discountable, amount, _items, _session.UserId, ct)
                    .ConfigureAwait(false);

                // The discount row carries the points spent. The hooks call receives the discount
                // id, and RemoveDiscountsAsync passes that same id to ReverseRedeemAsync to undo
                // this redemption.
                var discount = NewDiscount(sale, SaleDiscountKind.Loyalty, amount, lines, requestId);
                discount.Points = points;
                await _discounts.InsertAsync(discount, ct).ConfigureAwait(false);
                await _hooks.RedeemAsync(sale, customerId, points, amount, discount.Id, requestId, ct)
                    .ConfigureAwait(false);

                sale.UpdatedBy = _session.UserId;
                await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);
                return null;
            },
            ct);
    }

    /// <summary>
    /// Adisyondaki manuel olmayan iskontoları kaldır (manuel iskonto ayrı yolda
    /// kalır); puan iskontolarının puanı defterde iade edilir. İskonto yoksa
    /// değişiklik yapmadan döner.
    /// </summary>
    public Task<Result<SaleLoyaltyView>> RemoveDiscountsAsync(
        Guid saleId, Guid? requestId = null, CancellationToken ct = default)
        => ExecuteSaleCommandAsync(
            RemoveOperation,
            saleId,
            requestId,
            new { SaleId = saleId },
            async sale =>
            {
                if (sale.Status != SaleStatus.Open)
                {
                    return Error.Conflict("Adisyon açık değil; iskonto kaldırılamaz.");
                }

                // Manual discounts are filtered out and left untouched. Loyalty and every other
                // non-manual kind are removed.
                var discounts = (await _discounts.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false))
                    .Where(d => d.Kind != SaleDiscountKind.Manual)
                    .ToList();
                // With nothing to remove, success is returned before the bill-group check. A sale
                // with bill groups but no removable discounts therefore does not fail.
                if (discounts.Count == 0)
                {
                    return null; // no-op
                }

                var blocked = await BillGroupsBlockAsync(sale.Id, ct).ConfigureAwait(false);
                if (blocked is not null)
                {
                    return blocked;
                }

                // Items are loaded once, and the same list is passed to every RemoveAsync call in
                // the loop.
                var all = await _items.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
                // Discounts are undone in the reverse of the order ListBySaleAsync returned them.
                // For each one, RemoveAsync runs on the items, loyalty kinds also get their
                // redemption reversed through the hooks, and then the discount row is deleted, all
                // in the frame's transaction.
                foreach (var discount in discounts.AsEnumerable().Reverse())
                {
                    await SaleDiscountApplier.RemoveAsync(
                        sale, all, discount, _items, _session.UserId, ct).ConfigureAwait(false);
                    if (discount.Kind == SaleDiscountKind.Loyalty)
                    {
                        await _hooks.ReverseRedeemAsync(sale, discount.Id, "İskonto kaldırıldı", ct)
                            .ConfigureAwait(false);
                    }

                    await _discounts.DeleteAsync(discount.Id, _session.UserId, ct).ConfigureAwait(false);
                }

                sale.UpdatedBy = _session.UserId;
                await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);
                return null;
            },
            ct);

    /// <summary>
    /// Yönetici puan düzeltmesi: müşterinin defterine nedeniyle birlikte pozitif
    /// ya da negatif bir düzeltme satırı yazar ve yeni bakiyeyi döner.
    /// <paramref name="requestId"/> verilirse idempotenttir: aynı kimlik + aynı
    /// içerik yeni satır üretmez, güncel bakiyeyi döner.
    /// </summary>
    public async Task<Result<int>> AdjustAsync(
        Guid customerId, int points, string reason,
        Guid? requestId = null, CancellationToken ct = default)
    {
        if (requestId == Guid.Empty)
        {
            return Result.Failure<int>(Error.Validation("İşlem kimliği boş olamaz."));
        }

        // Zero is refused. Positive points add and negative points subtract, and this method
        // checks no lower bound on the resulting balance.
        if (points == 0)
        {
            return Result.Failure<int>(Error.Validation("Düzeltme puanı sıfır olamaz."));
        }

        // The reason is trimmed before the 1 to 200 length check and before hashing, so
        // surrounding spaces do not make a retry look like different content.
        var reasonText = reason?.Trim() ?? string.Empty;
        if (reasonText.Length is < 1 or > 200)
        {
            return Result.Failure<int>(
                Error.Validation("Düzeltme nedeni zorunludur (en fazla 200 karakter)."));
        }

        var hash = requestId.HasValue && _idempotency is not null
            ? IdempotencyHasher.Compute(new { CustomerId = customerId, Points = points, Reason = reasonText })
            : null;

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var customer = await _customers.GetByIdAsync(customerId, ct).ConfigureAwait(false);
            if (customer is null)
            {
                return await FailAsync<int>(Error.NotFound("Müşteri"), ct).ConfigureAwait(false);
            }

            // The lock is taken before the replay lookup, so duplicate requests for the same
            // customer line up on it before consulting the idempotency store.
            await _ledger.LockCustomerAsync(customerId, ct).ConfigureAwait(false);

            if (requestId.HasValue && _idempotency is not null)
            {
                var replay = await _idempotency.TryGetAsync(AdjustOperation, requestId.Value, ct)
                    .ConfigureAwait(false);
                if (replay is not null)
                {
                    if (replay.PayloadHash != hash)
                    {
                        return await FailAsync<int>(
                            Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"), ct)
                            .ConfigureAwait(false);
                    }

                    // A replay returns the balance as it is now. This can differ from the first
                    // call's result if other entries were written in between.
                    var current = await _ledger.GetBalanceAsync(customerId, ct).ConfigureAwait(false);
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Success(current);
                }
            }

            // BranchId comes from the session rather than from the customer, so the entry carries
            // the branch where the adjustment was made.
            var entry = new LoyaltyLedgerEntry
            {
                Id = Guid.NewGuid(),
                BranchId = _session.BranchId,
                CustomerId = customerId,
                EntryType = LoyaltyEntryTypes.Adjust,
                Points = points,
                Reason = reasonText,
                RequestId = requestId,
                CreatedAtUtc = _clock.UtcNow,
                UpdatedAtUtc = _clock.UtcNow,
                CreatedBy = _session.UserId,
                UpdatedBy = _session.UserId,
            };
            await _ledger.InsertAsync(entry, ct).ConfigureAwait(false);

            if (requestId.HasValue && _idempotency is not null)
            {
                await _idempotency.RecordAsync(
                    AdjustOperation, requestId.Value, hash!, entry.Id, ct).ConfigureAwait(false);
            }

            // The balance is read after the insert within the same transaction. For example, a
            // balance of 100 with points of -30 is expected to return 70.
            var balance = await _ledger.GetBalanceAsync(customerId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(balance);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Puan düzeltmesi kaydedilemedi: {CustomerId}", customerId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<int>(Error.Unexpected("Puan düzeltmesi kaydedilemedi."));
        }
    }

    /// <summary>
    /// Süre dolumu — oturumun şubesindeki program aktifse ve süre tanımlıysa pozitif
    /// bakiyeli müşterilerin süresi geçmiş kalan puanı düşülür (Expire satırı).
    /// Dönen değer puanı düşülen müşteri sayısıdır.
    /// </summary>
    public async Task<Result<int>> ExpireAsync(CancellationToken ct = default)
    {
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Only the session branch's program is consulted. A missing or inactive program, or
            // one without expiry months, rolls back and reports 0 customers.
            var program = await _programs.GetActiveAsync(_session.BranchId, ct).ConfigureAwait(false);
            if (program?.ExpireMonths is not { } months)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Success(0);
            }

            var now = _clock.UtcNow;
            // The cutoff is now minus the configured calendar months. With 12 months it lies one
            // year before now, and ExpirablePoints decides which points count against it.
            var cutoff = now.AddMonths(-months);
            int count = 0;
            // All customers with a positive balance are processed in one transaction. Each
            // customer lock is held until the single commit at the end, and any exception rolls
            // back every expiry row written so far.
            var customerIds = await _ledger.ListCustomersWithPositiveBalanceAsync(ct).ConfigureAwait(false);
            foreach (var customerId in customerIds)
            {
                await _ledger.LockCustomerAsync(customerId, ct).ConfigureAwait(false);
                var entries = await _ledger.ListByCustomerAsync(customerId, null, ct).ConfigureAwait(false);
                // The expirable amount is capped at the ledger sum, so the Expire row never takes
                // the balance below zero. For example, ExpirablePoints of 300 with a ledger sum of
                // 120 writes -120.
                var expirable = Math.Min(
                    LoyaltyMath.ExpirablePoints(entries, cutoff),
                    entries.Sum(e => e.Points));
                if (expirable > 0)
                {
                    await _ledger.InsertAsync(new LoyaltyLedgerEntry
                    {
                        Id = Guid.NewGuid(),
                        BranchId = _session.BranchId,
                        CustomerId = customerId,
                        EntryType = LoyaltyEntryTypes.Expire,
                        Points = -expirable,
                        Reason = $"Süre dolumu ({months} ay)",
                        CreatedAtUtc = now,
                        UpdatedAtUtc = now,
                        CreatedBy = _session.UserId,
                        UpdatedBy = _session.UserId,
                    }, ct).ConfigureAwait(false);
                    // A customer is counted only when an Expire row was written, so customers
                    // whose points were all recent are not included.
                    count++;
                }
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            if (count > 0)
            {
                _logger.LogInformation("Sadakat süre dolumu: {Count} müşteri", count);
            }

            return Result.Success(count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sadakat süre dolumu çalıştırılamadı.");
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<int>(Error.Unexpected("Süre dolumu çalıştırılamadı."));
        }
    }

    /// <summary>
    /// Dönem puan özeti: kazanılan, kullanılan, geri alınan, iade edilen, süresi
    /// dolan ve düzeltilen puanlar ayrı döner; ayrıca puanla düşülen tutar,
    /// negatif bakiyeli müşteri sayısı ve kampanya kullanımları.
    /// </summary>
    public Task<Result<LoyaltyReport>> ReportAsync(
        DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        // An empty or reversed range fails validation before any transaction is opened.
        if (toUtc <= fromUtc)
        {
            return Task.FromResult(Result.Failure<LoyaltyReport>(
                Error.Validation("Bitiş başlangıçtan sonra olmalıdır.")));
        }

        return ReadAsync<LoyaltyReport>(async () =>
        {
            var totals = await _ledger.SummarizeAsync(fromUtc, toUtc, ct).ConfigureAwait(false);
            // Rows are keyed by entry type. If a type appeared twice, ToDictionary would throw,
            // and ReadAsync would turn that into a failed Result.
            var byType = totals.ToDictionary(t => t.EntryType, StringComparer.Ordinal);

            // Types absent from the period count as zero, so a period with no Expire entries
            // reports 0 expired.
            long Points(string type) => byType.TryGetValue(type, out var t) ? t.Points : 0L;
            decimal Amount(string type) => byType.TryGetValue(type, out var t) ? t.Amount : 0m;

            var campaigns = await _discounts.SummarizeCampaignsAsync(fromUtc, toUtc, ct).ConfigureAwait(false);

            // This count takes no date range, so it reflects all customers at the time of the
            // report, not the chosen period.
            var negativeBalances = await _ledger.CountNegativeBalancesAsync(ct).ConfigureAwait(false);

            // Expire rows are negative, so negating their sum gives a positive figure: rows of
            // -120 and -30 report 150 expired. Redeem and ReverseEarn are negated in the same way,
            // Adjust keeps its sign as a net figure, and refunds add ReverseRedeem and
            // RefundRedeem. The TRY figure is the redeemed amount minus the reversed amount, for
            // example 50 - 10 = 40.
            return Result.Success(new LoyaltyReport(
                fromUtc, toUtc,
                Points(LoyaltyEntryTypes.Earn),
                -Points(LoyaltyEntryTypes.Redeem),
                -Points(LoyaltyEntryTypes.ReverseEarn),
                Points(LoyaltyEntryTypes.ReverseRedeem) + Points(LoyaltyEntryTypes.RefundRedeem),
                -Points(LoyaltyEntryTypes.Expire),
                Points(LoyaltyEntryTypes.Adjust),
                Amount(LoyaltyEntryTypes.Redeem) - Amount(LoyaltyEntryTypes.ReverseRedeem),
                negativeBalances,
                campaigns.Select(c => new CampaignUsageView(
                    c.CampaignId, c.CampaignName, c.UsageCount, c.DiscountTotal)).ToList()));
        }, ct);
    }

    #endregion

    #region KVKK md. 7/8 — müşteri kişisel verisi silme

    /// <summary>
    /// Müşterinin kişisel verisini anonimleştirerek siler. Açık bakiyesi sıfır
    /// olmayan müşterinin silinmesi reddedilir.
    /// </summary>
    /// <remarks>
    /// <b>Yapılır:</b> ad→<see cref="ErasedCustomerName"/>, telefon/e-posta/adres/VKN
    /// null, <c>IsActive=false</c>, <c>ErasedAtUtc</c> (boşsa) şimdiki an; verilmiş
    /// durumdaki her izin amacı için append-only sicile geri çekme kaydı yazılır.
    ///
    /// <b>Yapılmaz:</b> müşteri kaydı ve kimliği silinmez; defter ve adisyon
    /// geçmişine dokunulmaz.
    ///
    /// <paramref name="requestId"/> verilirse idempotenttir: aynı request_id + aynı
    /// içerik yeniden çalıştırılmaz; farklı içerik Conflict döner.
    /// </remarks>
    public async Task<Result<CustomerErasureView>> ErasePersonalDataAsync(
        Guid customerId, Guid? requestId = null, CancellationToken ct = default)
    {
        if (requestId == Guid.Empty)
        {
            return Result.Failure<CustomerErasureView>(Error.Validation("İşlem kimliği boş olamaz."));
        }

        // The hash covers only the customer id. A retry for the same customer with the same
        // request id is a replay, and the same id sent for another customer is a Conflict.
        var hash = requestId.HasValue && _idempotency is not null
            ? IdempotencyHasher.Compute(new { CustomerId = customerId })
            : null;

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var customer = await _customers.GetForUpdateAsync(customerId, ct).ConfigureAwait(false);
            if (customer is null)
            {
                return await FailAsync<CustomerErasureView>(Error.NotFound("Müşteri"), ct).ConfigureAwait(false);
            }

            if (requestId.HasValue && _idempotency is not null)
            {
                var replay = await _idempotency.TryGetAsync(EraseOperation, requestId.Value, ct)
                    .ConfigureAwait(false);
                if (replay is not null)
                {
                    // A replay rolls back and builds its result from the current customer row.
                    // That means the name as now stored, a withdrawn count of 0, and UpdatedAtUtc
                    // as the time, not the figures from the first call.
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return replay.PayloadHash == hash
                        ? Result.Success(new CustomerErasureView(
                            customer.Id, customer.Name, 0, customer.UpdatedAtUtc))
                        : Result.Failure<CustomerErasureView>(
                            Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                }
            }

            // This is the balance on the customer row, not the loyalty ledger. Any nonzero value,
            // positive or negative, blocks erasure.
            if (customer.Balance != 0m)
            {
                return await FailAsync<CustomerErasureView>(
                    Error.Conflict(ErasureOpenBalanceMessage), ct).ConfigureAwait(false);
            }

            var now = _clock.UtcNow;
            var withdrawn = 0;
            // A withdrawal row is appended only for purposes whose current record exists and is
            // granted. Purposes never granted or already withdrawn get nothing, so erasing the
            // same customer again writes no further consent rows.
            foreach (var purpose in ConsentPurposes.All)
            {
                var current = await _consents.GetCurrentAsync(customerId, purpose, ct).ConfigureAwait(false);
                if (current is null || !current.Granted)
                {
                    continue;
                }

                await _consents.InsertAsync(new CustomerConsent
                {
                    Id = Guid.NewGuid(),
                    CustomerId = customerId,
                    Purpose = purpose,
                    Granted = false,
                    TextVersion = ErasureConsentTextVersion,
                    Source = ConsentSources.Pos,
                    RecordedBy = _session.UserId,
                    RecordedAtUtc = now,
                    RequestId = requestId,
                }, ct).ConfigureAwait(false);
                withdrawn++;
            }

            // Identifying fields are cleared but the row and its id remain, so ledger and sale
            // rows that refer to this id are left as they are.
            customer.Name = ErasedCustomerName;
            customer.Phone = null;
            customer.Email = null;
            customer.Address = null;
            customer.TaxNo = null;
            customer.IsActive = false;
            // ??= keeps the time of the first erasure when the customer had already been erased
            // before.
            customer.ErasedAtUtc ??= now;
            customer.UpdatedBy = _session.UserId;
            await _customers.UpdateAsync(customer, ct).ConfigureAwait(false);

            if (requestId.HasValue && _idempotency is not null)
            {
                await _idempotency.RecordAsync(
                    EraseOperation, requestId.Value, hash!, customerId, ct).ConfigureAwait(false);
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation(
                "{UserId} kullanıcısı {CustomerId} müşterisinin kişisel verisini sildi (KVKK); {Count} izin geri çekildi.",
                _session.UserId, customerId, withdrawn);
            return Result.Success(new CustomerErasureView(customerId, customer.Name, withdrawn, now));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Müşteri kişisel verisi silinemedi: {CustomerId}", customerId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<CustomerErasureView>(
                Error.Unexpected("Kişisel veri silinemedi. Lütfen yeniden deneyin."));
        }
    }

    #endregion

    // ---- yardımcılar ---------------

    /// <summary>
    /// Adisyon komutu çerçevesi: adisyonu kilitler, sürmekte olan ÖKC işlemi varsa reddeder, işi
    /// çalıştırır, servis bedelini günceller ve toplam tahsil edilenin altına düşerse geri alır.
    /// requestId verilirse aynı kimlik + aynı içerik işi yeniden çalıştırmaz, güncel görünümü döner.
    /// </summary>
    internal async Task<Result<SaleLoyaltyView>> ExecuteSaleCommandAsync(
        string operation, Guid saleId, Guid? requestId, object payload, Func<Sale, Task<Error?>> work, CancellationToken ct)
    {
        if (requestId == Guid.Empty)
            return Result.Failure<SaleLoyaltyView>(Error.Validation("İşlem kimliği boş olamaz."));
        // The hash is computed only when both a request id and a store exist. Later code tests the
        // hash alone, which is why it can use the null-forgiving operator on the store and the id.
        var hash = requestId.HasValue && _idempotency is not null ? IdempotencyHasher.Compute(payload) : null;

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The sale is locked before the replay check, so requests on the same sale, including
            // duplicates with one request id, run one after another.
            var sale = await _sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null)
                return await FailAsync<SaleLoyaltyView>(Error.NotFound("Adisyon"), ct).ConfigureAwait(false);

            // On replay the work is skipped, and the view is built from the sale as it is now
            // rather than as the first call left it.
            if (hash is not null && await _idempotency!.TryGetAsync(operation, requestId!.Value, ct).ConfigureAwait(false) is { } replay)
            {
                if (replay.PayloadHash != hash)
                    return await FailAsync<SaleLoyaltyView>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"), ct).ConfigureAwait(false);
                var current = await BuildSaleViewAsync(sale, ct).ConfigureAwait(false);
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Success(current);
            }

            // The ?? chain stops at the first non-null error, so the order matters. An active
            // fiscal transaction stops the work from running at all, service charges are
            // recomputed only after the work succeeded, and the paid-total test sees the totals
            // after both. For example, a redeem leaving grand 80 against paid 100 returns Conflict
            // and rolls back the new discount rows too.
            var error = await FiscalSaleGuard.EnsureNoActiveAsync(_fiscalTransactions!, sale.Id, ct).ConfigureAwait(false)
                ?? await work(sale).ConfigureAwait(false)
                ?? (_serviceCharges is null ? null : await _serviceCharges.EnsureAsync(sale, ct).ConfigureAwait(false))
                ?? (sale.GrandTotal < sale.PaidTotal ? Error.Conflict(BelowPaidTotalMessage) : null);
            if (error is not null)
                return await FailAsync<SaleLoyaltyView>(error, ct).ConfigureAwait(false);
            // The sale is saved again after the service-charge step, even when the work already
            // saved it.
            await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);

            // The record stores the sale id as its result along with the session user. A replay
            // only needs the hash, because it rebuilds the view from the locked sale.
            if (hash is not null)
                await _idempotency!.RecordAsync(operation, requestId!.Value, hash, sale.Id, ct, _session.UserId).ConfigureAwait(false);
            // The view is built before commit, inside the same transaction, so it includes the
            // rows just written.
            var view = await BuildSaleViewAsync(sale, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(view);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Adisyon komutu başarısız: {Operation}, {SaleId}", operation, saleId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // Any exception becomes a generic unexpected error for the caller, and the operation
            // and sale id go only to the log.
            return Result.Failure<SaleLoyaltyView>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>Adisyonda hesap grubu kuruluysa iskonto/puan işlemini engelleyen hata; yoksa null.</summary>
    internal async Task<Error?> BillGroupsBlockAsync(Guid saleId, CancellationToken ct)
        => _billGroups is not null && (await _billGroups.ListGroupsBySaleAsync(saleId, false, ct).ConfigureAwait(false)).Count > 0
            ? Error.Conflict(BillGroupsBlockMessage)
            : null;

    /// <summary>
    /// Builds an unsaved discount for the sale's branch. Callers set kind-specific fields such as
    /// Points and insert it themselves. The created and updated times share one clock read.
    /// </summary>
    internal SaleDiscount NewDiscount(
        Sale sale, string kind, decimal amount, List<SaleDiscountLine> lines, Guid? requestId)
    {
        var now = _clock.UtcNow;
        return new SaleDiscount
        {
            Id = Guid.NewGuid(),
            BranchId = sale.BranchId,
            SaleId = sale.Id,
            Kind = kind,
            Amount = amount,
            Lines = lines,
            RequestId = requestId,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
            CreatedBy = _session.UserId,
            UpdatedBy = _session.UserId,
        };
    }

    /// <summary>
    /// Assembles the view from separate reads. With no customer attached, the name is null, the
    /// balance is 0 and consent is false, and none of the customer, ledger or consent lookups run.
    /// </summary>
    private async Task<SaleLoyaltyView> BuildSaleViewAsync(Sale sale, CancellationToken ct)
    {
        var customerName = sale.CustomerId is { } customerId
            ? (await _customers.GetByIdAsync(customerId, ct).ConfigureAwait(false))?.Name
            : null;
        var balance = sale.CustomerId is { } balanceCustomerId
            ? await _ledger.GetBalanceAsync(balanceCustomerId, ct).ConfigureAwait(false)
            : 0;
        var loyaltyConsent = sale.CustomerId is null
            ? false
            : ((await _consents.GetCurrentAsync(
                sale.CustomerId.Value,
                ConsentPurposes.Loyalty,
                ct).ConfigureAwait(false))?.Granted ?? false);
        var program = await _programs.GetActiveAsync(sale.BranchId, ct).ConfigureAwait(false);
        var discounts = await _discounts.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);

        var discountViews = new List<SaleDiscountView>(discounts.Count);
        foreach (var d in discounts)
        {
            // Each discount linked to a campaign costs one campaign lookup, and a campaign that is
            // not found gives a null name.
            var campaignName = d.CampaignId is { } campaignId
                ? (await _campaigns.GetByIdAsync(campaignId, ct).ConfigureAwait(false))?.Name
                : null;
            discountViews.Add(new SaleDiscountView(
                d.Id, d.Kind, d.CampaignId, campaignName, d.Points, d.Amount, d.Reason, d.Percent,
                d.SaleItemId));
        }

        // Redemption is offered only when there is an active program, the sale is open, a customer
        // is attached and no loyalty discount exists yet. This is a subset of RedeemAsync's
        // checks; when it fails, maxPoints is 0.
        var eligible = program is not null
            && sale.Status == SaleStatus.Open
            && sale.CustomerId is not null
            && discounts.All(d => d.Kind != SaleDiscountKind.Loyalty);
        var maxPoints = eligible
            ? LoyaltyMath.MaxRedeemPoints(balance, sale.GrandTotal, sale.PaidTotal, program!)
            : 0;

        return new SaleLoyaltyView(
            sale.Id,
            sale.Status.ToString(),
            sale.CustomerId,
            customerName,
            balance,
            loyaltyConsent,
            program is not null,
            program?.RedeemTryPerPoint ?? 0m,
            program?.MinRedeemPoints ?? 0,
            maxPoints,
            sale.GrandTotal,
            sale.DiscountTotal,
            sale.TaxTotal,
            sale.PaidTotal,
            discountViews,
            sale.RowVersion);
    }

    /// <summary>
    /// Salt okuma çerçevesi: ReadCommitted transaction açar, iş bittikten sonra
    /// rollback eder. Hata Result'a sarılır; exception dışarı sızmaz.
    /// </summary>
    private async Task<Result<T>> ReadAsync<T>(
        Func<Task<Result<T>>> work, CancellationToken ct)
    {
        // Rollback runs in finally on both the success and failure paths, so reads never commit.
        // It uses CancellationToken.None so that a cancelled token cannot leave the transaction
        // open.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            return await work().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sadakat verisi okunamadı.");
            return Result.Failure<T>(Error.Unexpected("Sadakat verisi okunamadı."));
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rolls back and wraps the error, so it is meant only after BeginAsync. Unlike the catch
    /// blocks, it passes the caller's token to the rollback.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }

    /// <summary>
    /// Configured is true only for stored programs; the default built in GetProgramAsync sets it to
    /// false.
    /// </summary>
    private static LoyaltyProgramView ToView(LoyaltyProgram p)
        => new(p.Id, p.BranchId, p.EarnPointsPerTry, p.RedeemTryPerPoint,
            p.MinRedeemPoints, p.MaxRedeemRatio, p.ExpireMonths, p.IsActive,
            Configured: true);

    /// <summary>
    /// Maps a register row to its view, including who recorded it and when, so the history shows
    /// the origin of each consent.
    /// </summary>
    private static ConsentView ToView(CustomerConsent c)
        => new(c.Id, c.Purpose, c.Granted, c.TextVersion, c.Source, c.RecordedBy, c.RecordedAtUtc);
}
