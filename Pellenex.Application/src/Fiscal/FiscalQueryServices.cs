/*
 * Three services cover the point-of-sale fiscal device. The first reads one fiscal transaction,
 * but only for the terminal bound to the current session. The second stores device details sent by
 * the Agent and records any new Agent signing key as pending. The third lets an Admin or
 * SuperAdmin promote that pending key, but only when its fingerprint matches the one they
 * confirmed. Reads run inside FiscalHelpers.ReadAsync and writes inside FiscalHelpers.WriteAsync,
 * both over the shared unit of work. The sync and approve services meet on the same FiscalDevice
 * record: a sync must first leave a pending key before an approval can succeed, and both pass the
 * currently approved key into the repository's key writes, whose boolean result they check.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Fiscal;
using Pellenex.Fiscal.Contracts;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Fiscal;

/// <summary>Tek bir ÖKC işleminin sonucu. Sahiplik kasa+vardiya ile sınanır.</summary>
public sealed class GetFiscalTransactionService
{
    private readonly IUnitOfWork _uow;
    private readonly IFiscalTransactionRepository _transactions;
    private readonly ICashSessionRepository _cashSessions;
    private readonly IPosSession _session;
    /// <summary>
    /// Optional and may stay null; it is handed unchanged to the FiscalHelpers terminal lookups
    /// rather than used directly here.
    /// </summary>
    private readonly ITerminalRepository? _terminals;

    public GetFiscalTransactionService(
        IUnitOfWork uow,
        IFiscalTransactionRepository transactions,
        ICashSessionRepository cashSessions,
        IPosSession session,
        ITerminalRepository? terminals = null)
    {
        _uow = uow;
        _transactions = transactions;
        _cashSessions = cashSessions;
        _session = session;
        _terminals = terminals;
    }

    public Task<Result<FiscalTransactionView>> ExecuteAsync(
        Guid transactionId, CancellationToken ct = default)
        => FiscalHelpers.ReadAsync(_uow, async () =>
        {
            // A missing transaction yields NotFound before any ownership check runs.
            FiscalTransaction? t = await _transactions.GetByIdAsync(transactionId, ct).ConfigureAwait(false);
            if (t is null) return Result.Failure<FiscalTransactionView>(Error.NotFound("ÖKC işlemi"));
            // CheckOwnTerminalAsync returns null when the transaction belongs to this session's
            // terminal; any returned error is passed through as the failure.
            Error? ownErr = await FiscalHelpers.CheckOwnTerminalAsync(_session, _cashSessions, _terminals, t, ct).ConfigureAwait(false);
            if (ownErr is not null) return Result.Failure<FiscalTransactionView>(ownErr);
            // The entity's Error field becomes Message, and a null Channel is reported as "Agent",
            // so the view's Channel is never null.
            return Result.Success(new FiscalTransactionView(
                t.Id, t.Status, t.SaleId, t.Error, t.Channel ?? "Agent",
                t.TsmStatus, t.TsmOrderName, t.TsmOrderNo));
        }, ct);
}

/// <summary>
/// Read-only projection returned to callers; the Tsm fields default to null when the transaction
/// carries none.
/// </summary>
public sealed record FiscalTransactionView(
    Guid TransactionId,
    FiscalTransactionStatus Status,
    Guid? SaleId,
    string? Message,
    string Channel,
    string? TsmStatus = null,
    string? TsmOrderName = null,
    int? TsmOrderNo = null);

/// <summary>
/// Agent'ın gönderdiği cihaz bilgilerini kaydeder. Cihaz kaydı
/// kasaya bağlanır; cihaz değiştiyse (farklı sicil) uyarı loglanır.
/// </summary>
public sealed class SyncFiscalDeviceService
{
    /// <summary>Bekleyen yeni Agent anahtarı için ÖKC ekranında gösterilen/loglanan metin (yönetici onayı şart).</summary>
    public const string KeyChangeNeedsManagerMessage =
        "ÖKC Agent'ının imza anahtarı yönetici onayı bekliyor (yeni kurulum ya da Agent yeniden kuruldu). " +
        "Yönetici Yönetim › ÖKC ekranında parmak izini Agent'takiyle karşılaştırıp onaylamalı.";

    private readonly IUnitOfWork _uow;
    private readonly IFiscalDeviceRepository _devices;
    private readonly IFiscalCatalogRepository _catalog;
    private readonly ICashSessionRepository _cashSessions;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<SyncFiscalDeviceService> _logger;
    private readonly ITerminalRepository? _terminals;

    public SyncFiscalDeviceService(
        IUnitOfWork uow,
        IFiscalDeviceRepository devices,
        IFiscalCatalogRepository catalog,
        ICashSessionRepository cashSessions,
        IPosSession session,
        IClock clock,
        ILogger<SyncFiscalDeviceService> logger,
        ITerminalRepository? terminals = null)
    {
        _uow = uow;
        _devices = devices;
        _catalog = catalog;
        _cashSessions = cashSessions;
        _session = session;
        _clock = clock;
        _logger = logger;
        _terminals = terminals;
    }

    public Task<Result<FiscalDeviceStatus>> ExecuteAsync(
        FiscalDeviceInfo info, CancellationToken ct = default)
    {
        // All input checks run before WriteAsync, so invalid requests fail without opening a unit
        // of work or touching any repository.
        if (string.IsNullOrWhiteSpace(info.SerialNo))
            return Task.FromResult(Result.Failure<FiscalDeviceStatus>(
                Error.Validation("Cihaz sicil numarası boş.")));
        if (string.IsNullOrWhiteSpace(info.Vendor) || string.IsNullOrWhiteSpace(info.Model))
            return Task.FromResult(Result.Failure<FiscalDeviceStatus>(
                Error.Validation("Cihaz üretici/model bilgisi boş.")));

        // Null Sections are treated as an empty list, which passes both checks and is stored as an
        // empty serialized list. Each section needs a positive number and a TaxRateBp from 0 to
        // 10000 inclusive, so 0 or 10000 passes while -1 or 10001 rejects the whole request.
        IReadOnlyList<FiscalSection> sections = info.Sections ?? Array.Empty<FiscalSection>();
        if (sections.Any(s => s.SectionNo <= 0 || s.TaxRateBp is < 0 or > 10000))
            return Task.FromResult(Result.Failure<FiscalDeviceStatus>(
                Error.Validation("Cihaz kısım listesi geçersiz (numara veya KDV oranı).")));
        // Two sections that both carry SectionNo 3, for example, are rejected even when their
        // rates match.
        if (sections.GroupBy(s => s.SectionNo).Any(g => g.Count() > 1))
            return Task.FromResult(Result.Failure<FiscalDeviceStatus>(
                Error.Validation("Cihaz kısım listesinde tekrarlanan kısım numarası var.")));

        // Agent imza anahtarı opsiyoneldir; gönderilmişse geçerli olmalı, değilse istek reddedilir.
        string? incomingKey = string.IsNullOrWhiteSpace(info.AgentPublicKey) ? null : info.AgentPublicKey!.Trim();
        // The key was trimmed above, and a whitespace-only key counts as absent, so only a
        // non-blank key reaches IsValidPublicKey.
        if (incomingKey is not null && !FiscalResultSigning.IsValidPublicKey(incomingKey))
            return Task.FromResult(Result.Failure<FiscalDeviceStatus>(
                Error.Validation("Agent imza anahtarı geçersiz.")));

        return FiscalHelpers.WriteAsync(_uow, _logger, "ÖKC cihaz eşitleme", async () =>
        {
            // The terminal comes from the session, not from the request, so an Agent can only
            // update the device of the terminal whose shift is open.
            Guid? terminal = await FiscalHelpers.ResolveTerminalAsync(_session, _cashSessions, _terminals, ct).ConfigureAwait(false);
            if (terminal is null)
                return Result.Failure<FiscalDeviceStatus>(
                    Error.Validation("Bu oturum bir kasaya bağlı değil; önce vardiya açın."));

            // A null fiscal mode is read as the terminal not existing; otherwise the mode is
            // echoed back in the returned status.
            string? mode = await _catalog.GetTerminalFiscalModeAsync(terminal.Value, ct).ConfigureAwait(false);
            if (mode is null) return Result.Failure<FiscalDeviceStatus>(Error.NotFound("Kasa"));

            FiscalDevice? existing = await _devices.GetByTerminalAsync(terminal.Value, ct).ConfigureAwait(false);
            // A new record is created when the terminal has none, so CreatedBy and key fields
            // start empty. A serial change only logs a warning and the new data still overwrites;
            // the comparison uses the trimmed serial while the log shows it as sent.
            FiscalDevice device = existing ?? new FiscalDevice { TerminalId = terminal.Value };
            if (!string.IsNullOrEmpty(device.SerialNo) && device.SerialNo != info.SerialNo.Trim())
                _logger.LogWarning(
                    "Kasa {TerminalId} ÖKC cihazı değişti: {Old} → {New}",
                    terminal.Value, device.SerialNo, info.SerialNo);

            device.Vendor = info.Vendor.Trim();
            device.Model = info.Model.Trim();
            device.SerialNo = info.SerialNo.Trim();
            device.FirmwareVersion = string.IsNullOrWhiteSpace(info.FirmwareVersion)
                ? null
                : info.FirmwareVersion.Trim();
            // Sections are sorted by number before serializing, so the stored value does not
            // depend on the order the Agent sent them in.
            device.Sections = FiscalJson.Serialize(sections.OrderBy(s => s.SectionNo).ToList());
            device.SyncedAtUtc = _clock.UtcNow;
            // CreatedBy is filled only on the first sync; UpdatedBy is overwritten each time.
            device.CreatedBy ??= _session.UserId;
            device.UpdatedBy = _session.UserId;
            // The device fields are saved before any key handling; key changes go through separate
            // repository calls, never through this upsert.
            await _devices.UpsertAsync(device, ct).ConfigureAwait(false);

            // Yeni/değişmiş anahtar otomatik onaylanmaz: yönetici onayı bekleyen (pending) anahtar olarak
            // saklanır (zaten bekleyen ya da onaylı anahtarsa tekrar yazılmaz).
            if (incomingKey is not null && incomingKey != device.AgentPublicKeyPending
                && incomingKey != device.AgentPublicKey)
            {
                // The approved key is passed as the expected current value. On false, the
                // in-memory pending key is left unchanged and nothing is logged, yet the sync
                // still succeeds. A key equal to the approved or already-pending key skips this
                // branch entirely.
                if (await _devices.SetPendingAgentKeyAsync(terminal.Value, device.AgentPublicKey, incomingKey, ct).ConfigureAwait(false))
                {
                    device.AgentPublicKeyPending = incomingKey;
                    _logger.LogWarning(
                        "Kasa {TerminalId}: ÖKC Agent imza anahtarı yönetici onayı bekliyor (parmak izi {New}; onaylı {Old}). {Message}",
                        terminal.Value, FiscalResultSigning.Fingerprint(incomingKey),
                        device.AgentPublicKey is null ? "-" : FiscalResultSigning.Fingerprint(device.AgentPublicKey), KeyChangeNeedsManagerMessage);
                }
            }
            else if (incomingKey is not null && incomingKey == device.AgentPublicKey
                     && device.AgentPublicKeyPending is not null)
            {
                // Onaylı anahtarla tekrar geliyor: bekleyen aday iptal edilir.
                if (await _devices.SetPendingAgentKeyAsync(terminal.Value, device.AgentPublicKey, null, ct).ConfigureAwait(false))
                    device.AgentPublicKeyPending = null;
            }

            // This warns even when a pending key exists, because only the approved key decides
            // whether results are treated as signed.
            if (device.AgentPublicKey is null && incomingKey is null)
                _logger.LogWarning(
                    "Kasa {TerminalId}: ÖKC Agent imza anahtarı göndermiyor (eski Agent); sonuçlar imzasız kabul ediliyor.",
                    terminal.Value);

            // The status is built from the in-memory device, so it reflects any pending key set or
            // cleared above without re-reading.
            return Result.Success(new FiscalDeviceStatus(
                terminal.Value, mode, ToInfo(device), FiscalAgentKeyStatus.From(device)));
        }, ct);
    }

    /// <summary>
    /// Undeserializable or null Sections become an empty list. Only the approved key is copied; the
    /// pending key is exposed only through FiscalAgentKeyStatus.
    /// </summary>
    internal static FiscalDeviceInfo ToInfo(FiscalDevice d) => new(
        d.Vendor, d.Model, d.SerialNo, d.FirmwareVersion,
        FiscalJson.Deserialize<List<FiscalSection>>(d.Sections) ?? new List<FiscalSection>(),
        d.SyncedAtUtc,
        d.AgentPublicKey);
}

/// <summary>
/// Bekleyen ÖKC Agent imza anahtarını YÖNETİCİ/ADMIN onaylar: bekleyen parmak izi şu an ekranda
/// gösterilen/beklenen değer olmalı; eşleşmezse onay verilmez (anahtar bu arada değişmiş olabilir → yeniden doğrula).
/// </summary>
public sealed class ApproveFiscalAgentKeyService
{
    /// <summary>Onaylanan parmak izi artık bekleyen anahtarla uyuşmazsa (başka aday geldi) sonuç bu mesajladır.</summary>
    public const string ChangedMessage = "İmza anahtarı bu arada değişti; ÖKC ekranını yenileyip parmak izini yeniden doğrulayın.";

    private readonly IUnitOfWork _uow;
    private readonly IFiscalDeviceRepository _devices;
    private readonly IFiscalCatalogRepository _catalog;
    private readonly ICashSessionRepository _cashSessions;
    private readonly IPosSession _session;
    private readonly ILogger<ApproveFiscalAgentKeyService> _logger;
    private readonly ITerminalRepository? _terminals;
    /// <summary>
    /// Optional; when it is null, the role check below fails and every approval is refused as
    /// Forbidden.
    /// </summary>
    private readonly ICurrentUser? _user;

    public ApproveFiscalAgentKeyService(
        IUnitOfWork uow,
        IFiscalDeviceRepository devices,
        IFiscalCatalogRepository catalog,
        ICashSessionRepository cashSessions,
        IPosSession session,
        ILogger<ApproveFiscalAgentKeyService> logger,
        ITerminalRepository? terminals = null,
        ICurrentUser? user = null)
    {
        _uow = uow;
        _devices = devices;
        _catalog = catalog;
        _cashSessions = cashSessions;
        _session = session;
        _logger = logger;
        _terminals = terminals;
        _user = user;
    }

    /// <param name="fingerprint">Yöneticinin ekranda gördüğü/doğruladığı bekleyen anahtarın parmak izi.</param>
    public Task<Result<FiscalDeviceStatus>> ExecuteAsync(string fingerprint, CancellationToken ct = default)
    {
        // Yalnız yönetici rolleri onaylayabilir.
        if (_user?.Role is not (UserRole.Admin or UserRole.SuperAdmin))
            return Task.FromResult(Result.Failure<FiscalDeviceStatus>(Error.Forbidden("İmza anahtarını yalnız yönetici onaylayabilir.")));
        // Runs after the role check, so a non-manager with an empty fingerprint gets Forbidden,
        // not a validation error.
        if (string.IsNullOrWhiteSpace(fingerprint))
            return Task.FromResult(Result.Failure<FiscalDeviceStatus>(
                Error.Validation("Onaylanacak anahtarın parmak izi boş.")));

        return FiscalHelpers.WriteAsync(_uow, _logger, "ÖKC anahtar onayı", async () =>
        {
            Guid? terminal = await FiscalHelpers.ResolveTerminalAsync(_session, _cashSessions, _terminals, ct).ConfigureAwait(false);
            if (terminal is null)
                return Result.Failure<FiscalDeviceStatus>(
                    Error.Validation("Bu oturum bir kasaya bağlı değil; önce vardiya açın."));

            // Unlike the sync service, a missing fiscal mode here falls back to "Off" instead of
            // failing.
            string mode = await _catalog.GetTerminalFiscalModeAsync(terminal.Value, ct).ConfigureAwait(false) ?? "Off";
            FiscalDevice? device = await _devices.GetByTerminalAsync(terminal.Value, ct).ConfigureAwait(false);
            // A missing device and a device without a pending key both end as the same Conflict.
            string? pending = device?.AgentPublicKeyPending;
            if (pending is null)
                return Result.Failure<FiscalDeviceStatus>(Error.Conflict("Onay bekleyen imza anahtarı yok."));
            // The fingerprint is recomputed from the key stored now and compared after trimming,
            // ignoring case. If a newer candidate replaced the one the manager saw, the
            // fingerprints differ and ChangedMessage is returned.
            if (!string.Equals(FiscalResultSigning.Fingerprint(pending),
                               fingerprint.Trim(), StringComparison.OrdinalIgnoreCase))
                return Result.Failure<FiscalDeviceStatus>(Error.Conflict(ChangedMessage));

            // Bekleyen → onaylı; yazım başarısızsa (anahtar bu arada değişti) çakışma döner.
            if (!await _devices.ApproveAgentKeyAsync(terminal.Value, device!.AgentPublicKey, pending, _session.UserId, ct).ConfigureAwait(false))
                return Result.Failure<FiscalDeviceStatus>(Error.Conflict(ChangedMessage));
            // This runs before the in-memory update below, so device.AgentPublicKey still holds
            // the previous key and the log shows old → new; moving it after that update would log
            // the new key as both.
            _logger.LogWarning(
                "Kasa {TerminalId}: ÖKC Agent imza anahtarı yönetici {UserId} tarafından onaylandı ({Old} → {New}).",
                terminal.Value, _session.UserId, device.AgentPublicKey is null ? "-" : FiscalResultSigning.Fingerprint(device.AgentPublicKey),
                FiscalResultSigning.Fingerprint(pending));

            // Döndürülen görünüm, yazılan durumu yansıtsın (UI hemen doğru rozeti gösterebilsin).
            device.AgentPublicKey = pending;
            // Clearing the pending key in memory mirrors the repository write, so
            // FiscalAgentKeyStatus.From reports the key as approved with nothing pending.
            device.AgentPublicKeyPending = null;
            return Result.Success(new FiscalDeviceStatus(
                terminal.Value, mode, SyncFiscalDeviceService.ToInfo(device), FiscalAgentKeyStatus.From(device)));
        }, ct);
    }
}
