/*
 * Reads and saves the Trendyol settings of the current session's branch. Each call opens a
 * ReadCommitted unit of work and rolls it back in a finally block, and SaveAsync commits before
 * that happens. Saving first normalizes and validates the request without touching the store. It
 * then loads or creates the branch row, overlays the request, keeps the old credentials where the
 * request leaves them blank, applies the enabling and supplier-uniqueness rules, and writes the
 * key and secret through the protector.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Trendyol.Persistence;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Integrations.Trendyol.Settings;

/// <summary>Trendyol ayarlarının okunup kaydedilmesi.</summary>
public sealed class TrendyolSettingsService
{
    /// <summary>
    /// 1 to 32 letters, digits, '-' or '_': "ABC-12_x" matches, "ABC 12" does not.
    /// </summary>
    private static readonly Regex SupplierPattern = new("^[A-Za-z0-9_-]{1,32}$", RegexOptions.Compiled);
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

    private readonly IUnitOfWork _uow;
    private readonly TrendyolStore _store;
    private readonly ISecretProtector _protector;
    private readonly IClock _clock;
    private readonly IPosSession _session;

    public TrendyolSettingsService(IUnitOfWork uow, TrendyolStore store, ISecretProtector protector, IClock clock, IPosSession session)
    {
        _uow = uow;
        _store = store;
        _protector = protector;
        _clock = clock;
        _session = session;
    }

    /// <summary>
    /// Copies every field except the key and secret, which become the single HasCredentials flag.
    /// </summary>
    public static TrendyolSettingsDto ToDto(TrendyolSettings s) => new(
        s.Enabled, s.Environment, s.SupplierId, s.HasCredentials, s.ExecutorEmail,
        s.DefaultPreparationMinutes, s.OwnCourier, s.LastPollAtUtc, s.LastError);

    public async Task<Result<TrendyolSettingsDto>> GetAsync(CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var settings = await _store.GetSettingsAsync(_session.BranchId, _protector, ct).ConfigureAwait(false);
            // With no stored row, returns the defaults: disabled, "prod", 20 minutes, no
            // credentials, never polled.
            return Result.Success(ToDto(settings ?? new TrendyolSettings { BranchId = _session.BranchId }));
        }
        finally
        {
            // CancellationToken.None lets the rollback still run when ct is cancelled or the read
            // throws.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>Upsert. <c>ApiKey</c>/<c>ApiSecret</c> boşsa mevcut şifrelenmiş değerler olduğu gibi bırakılır.</summary>
    public async Task<Result<TrendyolSettingsDto>> SaveAsync(SaveTrendyolSettingsRequest req, CancellationToken ct = default)
    {
        // A blank environment falls back to "prod"; " Stage " becomes "stage".
        var env = string.IsNullOrWhiteSpace(req.Environment) ? "prod" : req.Environment.Trim().ToLowerInvariant();
        var supplier = req.SupplierId?.Trim() ?? "";
        var email = req.ExecutorEmail?.Trim() ?? "";

        // Runs before the transaction opens, so an invalid request never reaches the store.
        var validation = Validate(req, env, supplier, email);
        if (validation is not null)
            return Result.Failure<TrendyolSettingsDto>(Error.Unprocessable(validation));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var existing = await _store.GetSettingsAsync(_session.BranchId, _protector, ct).ConfigureAwait(false);
            var s = existing ?? new TrendyolSettings { BranchId = _session.BranchId };
            s.Enabled = req.Enabled;
            s.Environment = env;
            s.SupplierId = supplier;
            s.ExecutorEmail = email;
            s.DefaultPreparationMinutes = req.DefaultPreparationMinutes;
            s.OwnCourier = req.OwnCourier;
            // A blank value keeps the previous credential; on a new row it stays "".
            if (!string.IsNullOrWhiteSpace(req.ApiKey)) s.ApiKey = req.ApiKey.Trim();
            if (!string.IsNullOrWhiteSpace(req.ApiSecret)) s.ApiSecret = req.ApiSecret.Trim();

            // Checked after the merge, so a request that enables with a blank ApiKey still passes
            // when a key is already stored.
            if (s.Enabled && !s.HasCredentials)
                return Result.Failure<TrendyolSettingsDto>(Error.Unprocessable("Etkinleştirmek için API anahtarı ve API şifresi zorunlu."));
            // Skipped for an empty supplier id, so many disabled branches can all leave it empty.
            if (supplier.Length > 0 && await _store.SupplierUsedByOtherBranchAsync(supplier, _session.BranchId, ct).ConfigureAwait(false))
                return Result.Failure<TrendyolSettingsDto>(Error.Conflict("Bu satıcı numarası başka bir şubede kullanılıyor."));

            // Both credentials go through the protector before storage, and the timestamp's Kind
            // is forced to Utc.
            await _store.UpsertSettingsAsync(s, _protector.Protect(s.ApiKey), _protector.Protect(s.ApiSecret), _session.UserId, DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc), ct).ConfigureAwait(false);
            // The two failure returns above never reach this commit, so nothing from a rejected
            // save is written.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ToDto(s));
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    private static string? Validate(SaveTrendyolSettingsRequest d, string env, string supplier, string email)
    {
        // Checks run in order and only the first failing message is returned; environment "test"
        // with 1 minute reports just the environment.
        if (env != "prod" && env != "stage") return "Ortam prod ya da stage olmalı.";
        if (d.DefaultPreparationMinutes is < 3 or > 240) return "Varsayılan hazırlık süresi 3-240 dk arasında olmalı.";
        if (supplier.Length > 0 && !SupplierPattern.IsMatch(supplier)) return "Satıcı numarası yalnız harf, rakam, - ve _ içerebilir (en fazla 32).";
        if (email.Length > 0 && (email.Length > 200 || !EmailPattern.IsMatch(email))) return "İşlemi yapan e-posta adresi geçersiz.";
        // The supplier id and email are required for enabling here, while the credentials are
        // checked after the merge with the stored row.
        if (d.Enabled && supplier.Length == 0) return "Etkinleştirmek için satıcı numarası zorunlu.";
        if (d.Enabled && email.Length == 0) return "Etkinleştirmek için işlemi yapan e-posta adresi zorunlu.";
        return null;
    }
}

/// <summary>"Bağlantıyı test et" sonucu.</summary>
public sealed record TrendyolConnectionResult(bool Ok, string Message);
