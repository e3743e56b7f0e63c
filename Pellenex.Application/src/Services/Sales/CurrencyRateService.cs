/*
 * Lists and saves currency exchange rates against the lira, returning them as CurrencyRateDto
 * records. Both operations open a read-committed unit of work. ListAsync reads inside it and
 * always rolls it back. SaveAsync first validates and normalizes every input without touching
 * storage, then inserts one new row per currency, rereads the full list inside the same
 * transaction and commits. Validation failures come back as validation errors through Fail, while
 * storage exceptions are logged and returned as a generic unexpected error instead of being
 * thrown.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

/// <summary>Ödeme yolu için okunan döviz kuru özeti.</summary>
public sealed record CurrencyRateDto(
    string Code,
    decimal RateToTry,
    bool IsActive,
    DateTime UpdatedAtUtc);

/// <summary>Ayarlar ekranından girilip kaydedilecek para birimi/kur satırı.</summary>
public sealed record CurrencyRateInput(string Code, decimal RateToTry, bool IsActive);

/// <summary>
/// Döviz kurlarının listelenip kaydedilmesi. Kaydedilen her kur yeni bir satır olarak
/// eklenir; eski satırlar silinmez.
/// </summary>
public sealed class CurrencyRateService
{
    /// <summary>Ayar ekranından girilebilecek en fazla döviz sayısı.</summary>
    public const int MaxCurrencies = 10;

    /// <summary>Girilebilecek en üst kur — yazım hatasıyla gelen saçma değerleri eler.</summary>
    public static readonly decimal MaxRate = 1_000_000m;

    private readonly IUnitOfWork _uow;
    private readonly ICurrencyRateRepository _rates;
    /// <summary>
    /// Supplies the user id stamped on CreatedBy and UpdatedBy of each inserted row and written to
    /// the change log.
    /// </summary>
    private readonly IPosSession _session;
    private readonly ILogger<CurrencyRateService> _logger;

    /// <summary>Servisi bağımlılıklarıyla kurar.</summary>
    public CurrencyRateService(
        IUnitOfWork uow,
        ICurrencyRateRepository rates,
        IPosSession session,
        ILogger<CurrencyRateService> logger)
    {
        _uow = uow;
        _rates = rates;
        _session = session;
        _logger = logger;
    }

    /// <summary>Kurları listeler; <paramref name="activeOnly"/> true ise sadece ödeme yolundakiler.</summary>
    public async Task<Result<IReadOnlyList<CurrencyRateDto>>> ListAsync(bool activeOnly, CancellationToken ct = default)
    {
        // Nothing is written here, so the transaction only frames the read and the finally block
        // rolls it back on success and failure alike.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var all = await _rates.ListAsync(ct).ConfigureAwait(false);
            // When activeOnly is false the filter passes every row, so all rates are returned.
            var list = all
                .Where(r => !activeOnly || r.IsActive)
                .Select(ToDto)
                .ToList();
            return Result.Success<IReadOnlyList<CurrencyRateDto>>(list);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Döviz kurları okunurken hata");
            return Result.Failure<IReadOnlyList<CurrencyRateDto>>(Error.UnexpectedGeneric());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Kaydedilecek listeyi sisteme yazar: her para birimi için yeni bir kur satırı eklenir,
    /// ardından güncel liste döner.
    /// </summary>
    public async Task<Result<IReadOnlyList<CurrencyRateDto>>> SaveAsync(
        IReadOnlyList<CurrencyRateInput> items,
        CancellationToken ct = default)
    {
        // All inputs are checked before the transaction opens, so one bad item rejects the whole
        // batch and nothing is inserted.
        if (items is null || items.Count == 0)
        {
            return Fail("Kaydedilecek kur yok.");
        }
        if (items.Count > MaxCurrencies)
        {
            return Fail($"En fazla {MaxCurrencies} para birimi kaydedilir.");
        }

        var normalized = new List<CurrencyRateInput>(items.Count);
        foreach (var item in items)
        {
            // "EUR-1"/"EUR1" takma adları ForeignCash.NormalizeCode ile temele (EUR) indirgenir
            var code = ForeignCash.NormalizeCode(item.Code ?? "");
            if (!ForeignCash.IsValidCode(code))
            {
                return Fail("Para birimi kodu üç harf olmalı (EUR, USD, GBP gibi); TRY olamaz.");
            }
            // Rounding to six places must leave the value unchanged, so 35.123456 passes while
            // 35.1234567 rounds to 35.123457 and is rejected; zero, negatives and anything above
            // MaxRate also fail.
            if (item.RateToTry <= 0m || item.RateToTry > MaxRate || item.RateToTry != Math.Round(item.RateToTry, 6))
            {
                return Fail($"{code} kuru sıfırdan büyük ve en fazla 6 ondalık olmalı.");
            }
            // The comparison uses normalized codes, so two inputs that normalize to the same code
            // are rejected; with at most MaxCurrencies items the linear scan stays small.
            if (normalized.Any(n => n.Code == code))
            {
                return Fail($"{code} birden fazla kez gönderildi.");
            }
            // Keeps the rate and active flag as sent but replaces the code with its normalized
            // form.
            normalized.Add(item with { Code = code });
        }

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Captured before the inserts so the change log can show each currency's previous rate
            // and active state.
            var before = (await _rates.ListAsync(ct).ConfigureAwait(false))
                .ToDictionary(r => r.Code, r => r);

            foreach (var input in normalized)
            {
                var row = new CurrencyRate
                {
                    Code = input.Code,
                    RateToTry = input.RateToTry,
                    IsActive = input.IsActive,
                    CreatedBy = _session.UserId,
                    UpdatedBy = _session.UserId
                };
                await _rates.InsertAsync(row, ct).ConfigureAwait(false);
            }

            // Read before commit, inside the same transaction, so the list reflects the state
            // after this call's inserts.
            var rows = await _rates.ListAsync(ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);

            // Produces entries such as "USD 32.5 -> 33.1" for codes seen before and "USD yeni
            // 33.1" for codes absent from the earlier list, with " (pasif)" appended to any
            // inactive rate.
            var changes = string.Join(", ", normalized.Select(n =>
            {
                if (!before.TryGetValue(n.Code, out var old))
                {
                    return $"{n.Code} yeni {n.RateToTry}{(n.IsActive ? "" : " (pasif)")}";
                }
                return $"{n.Code} {old.RateToTry}{(old.IsActive ? "" : " (pasif)")} -> {n.RateToTry}{(n.IsActive ? "" : " (pasif)")}";
            }));
            _logger.LogWarning("Döviz kurları güncellendi: kullanıcı {UserId}, değişiklik {Changes}", _session.UserId, changes);

            return Result.Success<IReadOnlyList<CurrencyRateDto>>(rows.Select(ToDto).ToList());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Döviz kurları kaydedilirken hata");
            // Passing CancellationToken.None lets the rollback run even when the failure came from
            // cancellation of ct.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<IReadOnlyList<CurrencyRateDto>>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// SpecifyKind labels the stored timestamp as UTC without shifting its value.
    /// </summary>
    private static CurrencyRateDto ToDto(CurrencyRate r) => new(
        r.Code,
        r.RateToTry,
        r.IsActive,
        DateTime.SpecifyKind(r.UpdatedAtUtc, DateTimeKind.Utc));

    // girdi hatalarını doğrulama hatası + anlaşılır mesaj şekliyle döner
    private static Result<IReadOnlyList<CurrencyRateDto>> Fail(string message)
        => Result.Failure<IReadOnlyList<CurrencyRateDto>>(Error.Validation(message));
}
