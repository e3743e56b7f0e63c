/*
 * Reads and saves the current branch's integration settings through the unit of work. GetAsync
 * reads in a transaction that is always rolled back. SaveAsync validates the DTO before opening a
 * transaction. It then merges the DTO into the stored record, or into a new one, and keeps the
 * existing key when the incoming key is empty or the mask. Finally it writes the record with the
 * key protected, commits, and returns the masked DTO. Both methods return the DTO from ToDto, so
 * the raw key never goes back to the caller.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Yemeksepeti.Persistence;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Integrations.Yemeksepeti.Settings;

/// <summary>Entegrasyon ayarı CRUD. Anahtar DB'ye sifreli yazilir; cihaza
/// dönerken maskelenir.</summary>
public sealed class YemeksepetiSettingsService
{
    private readonly IUnitOfWork _uow;
    private readonly YemeksepetiStore _store;
    private readonly ISecretProtector _protector;
    private readonly IClock _clock;
    private readonly IPosSession _session;

    public YemeksepetiSettingsService(IUnitOfWork uow, YemeksepetiStore store,
        ISecretProtector protector, IClock clock, IPosSession session)
    {
        _uow = uow; _store = store; _protector = protector;
        _clock = clock; _session = session;
    }

    /// <summary>
    /// ToDto sends this in place of a stored key. SaveAsync treats it coming back as "keep the
    /// current key".
    /// </summary>
    public const string Mask = "***";

    /// <summary>
    /// An empty string is returned only when no key is stored, so the screen can tell "no key yet"
    /// apart from "key hidden".
    /// </summary>
    public static YemeksepetiSettingsDto ToDto(YemeksepetiSettings s) => new(
        Enabled: s.Enabled,
        RelayUrl: s.RelayUrl,
        RelayKey: s.RelayKey.Length > 0 ? Mask : "",
        TimeoutSn: s.TimeoutSn,
        PrepMinutes: s.PrepMinutes,
        LastPollUtc: s.LastPollUtc,
        LastError: s.LastError);

    public async Task<Result<YemeksepetiSettingsDto>> GetAsync(CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // With no row yet, the screen gets defaults: disabled, empty URL and key, 15 s
            // timeout, 20 min prep.
            var s = await _store.GetSettingsAsync(_session.BranchId, _protector, ct)
                    .ConfigureAwait(false)
                ?? new YemeksepetiSettings { BranchId = _session.BranchId };
            return Result.Success(ToDto(s));
        }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
    }

    public async Task<Result<YemeksepetiSettingsDto>> SaveAsync(
        YemeksepetiSettingsDto dto, CancellationToken ct = default)
    {
        // Field rules are checked before BeginAsync, so invalid input never opens a transaction.
        var err = Validate(dto);
        if (err is not null)
        {
            return Result.Failure<YemeksepetiSettingsDto>(Error.Unprocessable(err));
        }

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var s = await _store.GetSettingsAsync(_session.BranchId, _protector, ct)
                    .ConfigureAwait(false)
                ?? new YemeksepetiSettings { BranchId = _session.BranchId };

            s.Enabled = dto.Enabled;
            s.RelayUrl = dto.RelayUrl.Trim();
            s.TimeoutSn = dto.TimeoutSn;
            s.PrepMinutes = dto.PrepMinutes;
            // For example, if the user edits only the URL, the DTO carries "***" and the stored
            // key is left as it is.
            if (!string.IsNullOrEmpty(dto.RelayKey) && dto.RelayKey != Mask)
            {
                s.RelayKey = dto.RelayKey.Trim();
            }

            // This is checked after the merge because the key may come from the store, which
            // Validate cannot see. Enabled=true with "***" and no stored key fails here, and
            // finally rolls the transaction back.
            if (s.Enabled && s.RelayKey.Length == 0)
            {
                return Result.Failure<YemeksepetiSettingsDto>(
                    Error.Unprocessable("Etkinleştirmek için mağaza anahtarı zorunlu."));
            }

            // The key is written only in protected form. The clock value is marked as UTC before
            // it is stored.
            await _store.UpsertSettingsAsync(s, _protector.Protect(s.RelayKey),
                _session.UserId, DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc), ct)
                .ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ToDto(s));
        }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
    }

    private static string? Validate(YemeksepetiSettingsDto d)
    {
        // Both ranges are inclusive: 1 and 120 pass, 0 fails. The first rule that fails supplies
        // the message.
        if (d.TimeoutSn is < 1 or > 120)
        {
            return "Zaman aşımı 1-120 sn arasında olmalı.";
        }
        if (d.PrepMinutes is < 3 or > 240)
        {
            return "Varsayılan hazırlık süresi 3-240 dk arasında olmalı.";
        }

        if (!string.IsNullOrWhiteSpace(d.RelayUrl))
        {
            if (!Uri.TryCreate(d.RelayUrl.Trim(), UriKind.Absolute, out var uri)
                || uri.Scheme is not ("http" or "https"))
            {
                return "Relay adresi https://sunucu biçiminde olmalı.";
            }
        }

        // Enabling needs a URL; the key requirement is checked later in SaveAsync.
        if (d.Enabled && string.IsNullOrWhiteSpace(d.RelayUrl))
        {
            return "Etkinleştirmek için relay adresi zorunlu.";
        }
        return null;
    }
}
