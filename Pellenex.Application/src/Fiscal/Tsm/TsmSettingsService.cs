/*
 * Manages a branch's TSM login and the current register's device target, and checks them against
 * the TSM service. SaveAsync validates input before any unit of work starts. It then resolves the
 * register inside a write scope, keeps or re-protects the password, upserts the branch settings
 * and the terminal target, and returns a fresh view from LoadAsync. TestAsync reads the rows in
 * one read scope and calls the TSM client outside any scope. It then picks a match and writes it
 * back to the terminal in a separate write scope. The password is only ever returned as Mask.
 */
using System.Text.RegularExpressions;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pellenex.Application.Fiscal.Tsm;

/// <summary>
/// TSM ayarlarının yönetimi: e-posta/parola kayıt, parolayı korur ya da değiştirir,
/// kasanın sicil no'su, test (giriş + eşleşme çözümlemesi) ve eşleşmeyi sabitleme.
/// </summary>
public sealed class TsmSettingsService
{
    /// <summary>
    /// Shown in place of a stored password; if a save sends this value back, the stored password is
    /// kept unchanged.
    /// </summary>
    public const string Mask = "***";

    /// <summary>
    /// Only rejects whitespace and anything over 200 characters, so any non-blank token such as a
    /// user name passes.
    /// </summary>
    private static readonly Regex EmailPattern = new("^[^\\s]{1,200}$", RegexOptions.Compiled);
    /// <summary>
    /// Checked after upper-casing, so " ab12cd " becomes "AB12CD" and passes.
    /// </summary>
    private static readonly Regex CsnPattern = new("^[A-Za-z0-9]{6,32}$", RegexOptions.Compiled);
    /// <summary>
    /// Allows hyphens as well as letters and digits, up to 64 characters.
    /// </summary>
    private static readonly Regex MatchPattern = new("^[A-Za-z0-9-]{1,64}$", RegexOptions.Compiled);

    private readonly IUnitOfWork _uow;
    private readonly IFiscalTsmRepository _tsm;
    private readonly ICashSessionRepository _cashSessions;
    private readonly IPosSession _session;
    private readonly ITsmSecretProtector _protector;
    private readonly ITsmClient _client;
    private readonly TsmOptions _options;
    private readonly ILogger<TsmSettingsService> _logger;
    /// <summary>
    /// Optional and may be null; it is handed as-is to every terminal resolution call.
    /// </summary>
    private readonly ITerminalRepository? _terminals;

    public TsmSettingsService(
        IUnitOfWork uow,
        IFiscalTsmRepository tsm,
        ICashSessionRepository cashSessions,
        IPosSession session,
        ITsmSecretProtector protector,
        ITsmClient client,
        TsmOptions options,
        ILogger<TsmSettingsService> logger,
        ITerminalRepository? terminals = null)
    {
        _uow = uow;
        _tsm = tsm;
        _cashSessions = cashSessions;
        _session = session;
        _protector = protector;
        _client = client;
        _options = options;
        _logger = logger;
        _terminals = terminals;
    }

    /// <summary>Geçerli kasanın ayarları (parola maskeli). Kasaya bağlı değilse kasa hedefi boş döner.</summary>
    public Task<Result<TsmSettingsView>> GetAsync(CancellationToken ct = default) =>
        FiscalHelpers.ReadAsync(_uow, () => LoadAsync(ct), ct);

    public Task<Result<TsmSettingsView>> SaveAsync(TsmSettingsSaveRequest request, CancellationToken ct = default)
    {
        // Blank serial and match id are normalised to null, meaning "not set"; an empty email is
        // kept as "" and stored as null later.
        var email = request.Email?.Trim() ?? "";
        var csn = string.IsNullOrWhiteSpace(request.Csn) ? null : request.Csn.Trim().ToUpperInvariant();
        var matchId = string.IsNullOrWhiteSpace(request.MatchId) ? null : request.MatchId.Trim();

        if (email.Length > 0 && !EmailPattern.IsMatch(email))
        {
            return Fail("TSM e-posta / kullanıcı adı geçersiz.");
        }

        if (csn is not null && !CsnPattern.IsMatch(csn))
        {
            return Fail("Cihaz sicil numarası yalnız harf ve rakam olmalı (6-32 karakter).");
        }

        // A target is required: either this register's serial or the all-devices mode.
        if (!request.AllDevices && csn is null)
        {
            return Fail("Bu kasanın cihaz sicil numarasını girin ya da hedef olarak \"Şubedeki tüm cihazlar\"ı seçin.");
        }

        // The match id is validated here but only used when AllDevices is set.
        if (matchId is not null && !MatchPattern.IsMatch(matchId))
        {
            return Fail("Eşleşme kimliği geçersiz.");
        }

        var password = request.Password;
        // Null, empty or the mask keeps the old password; a whitespace-only value is not empty and
        // would be protected as a new password.
        var keepPassword = string.IsNullOrEmpty(password) || password == Mask;

        return FiscalHelpers.WriteAsync(_uow, _logger, "TSM ayarları", async () =>
        {
            // The register is resolved inside the write scope, so a session without an open shift
            // fails before anything is written.
            var terminalId = await FiscalHelpers.ResolveTerminalAsync(_session, _cashSessions, _terminals, ct).ConfigureAwait(false);
            if (terminalId is null)
            {
                return Result.Failure<TsmSettingsView>(Error.Validation(
                    "Bu oturum bir kasaya bağlı değil; önce vardiya açın."));
            }

            var existing = await _tsm.GetSettingsAsync(_session.BranchId, ct).ConfigureAwait(false);
            // When keeping the password and no settings row exists yet, this is null, so the
            // branch is saved without a password.
            var passwordProtected = keepPassword
                ? existing?.PasswordProtected
                : _protector.Protect(password);

            // Credentials are stored per branch, while the device target below is stored per
            // register.
            await _tsm.UpsertSettingsAsync(_session.BranchId, email.Length == 0 ? null : email, passwordProtected, _session.UserId, ct).ConfigureAwait(false);
            await _tsm.UpsertTerminalAsync(terminalId.Value, csn, request.AllDevices, _session.UserId, ct).ConfigureAwait(false);

            // A match id from the request is pinned only in all-devices mode, with a null name.
            // When a serial is set, TestAsync resolves the match from the serial instead.
            if (request.AllDevices && matchId is not null)
            {
                await _tsm.SetTerminalMatchAsync(terminalId.Value, csn, matchId, null, _session.UserId, ct).ConfigureAwait(false);
            }

            _logger.LogInformation(
                "Kasa {TerminalId} TSM ayarları kaydedildi (hedef {Target}, parola {PasswordState}).",
                terminalId, request.AllDevices ? "tüm cihazlar" : csn, keepPassword ? "korundu" : "değişti");

            // Reloads inside the same scope so the caller gets the masked view of what was just
            // written.
            return await LoadAsync(ct).ConfigureAwait(false);
        }, ct);
    }

    /// <summary>
    /// Giriş + eşleşme çözümlemesi. Çözümlenen eşleşme kasaya yazılır.
    /// </summary>
    public async Task<Result<TsmTestResult>> TestAsync(CancellationToken ct = default)
    {
        // This scope only collects the register id and both rows; the network call below runs
        // after it has closed.
        var prep = await FiscalHelpers.ReadAsync(_uow, async () =>
        {
            var terminalId = await FiscalHelpers.ResolveTerminalAsync(_session, _cashSessions, _terminals, ct).ConfigureAwait(false);
            if (terminalId is null)
            {
                return Result.Failure<(Guid, TsmBranchSettingsRow?, TsmTerminalRow?)>(Error.Validation(
                    "Bu oturum bir kasaya bağlı değil; önce vardiya açın."));
            }

            var settings = await _tsm.GetSettingsAsync(_session.BranchId, ct).ConfigureAwait(false);
            var target = await _tsm.GetTerminalAsync(terminalId.Value, ct).ConfigureAwait(false);
            return Result.Success<(Guid, TsmBranchSettingsRow?, TsmTerminalRow?)>((terminalId.Value, settings, target));
        }, ct).ConfigureAwait(false);

        if (prep.IsFailure)
        {
            return Result.Failure<TsmTestResult>(prep.Error!);
        }

        var (terminalId, settings, target) = prep.Value!;
        // Shared empty list for every result that has no matches to show.
        var none = Array.Empty<TsmMatchView>();

        // Missing configuration is returned as a successful result with ok=false, so callers show
        // the message rather than an error.
        if (settings is null || string.IsNullOrWhiteSpace(settings.Email) || string.IsNullOrWhiteSpace(settings.PasswordProtected))
        {
            return Result.Success(new TsmTestResult(false, "Önce TSM e-posta ve parolasını kaydedin.", null, null, none));
        }

        var password = _protector.Unprotect(settings.PasswordProtected);
        // An empty unprotected value is treated as unusable, for example after the protection keys
        // change.
        if (password.Length == 0)
        {
            return Result.Success(new TsmTestResult(false, "Kayıtlı TSM parolası çözülemedi; parolayı yeniden girip kaydedin.", null, null, none));
        }

        var credentials = new TsmCredentials(_options.BaseUrl, settings.Email.Trim(), password);
        var matches = await _client.GetMatchesAsync(credentials, ct).ConfigureAwait(false);

        if (!matches.IsOk)
        {
            // Anything other than an auth failure or a rate limit falls through to the generic
            // message, using the client's error text when there is one.
            string message = matches.Outcome switch
            {
                TsmOutcome.AuthFailed => "TSM girişi başarısız: e-posta/kullanıcı adı ya da parola hatalı.",
                TsmOutcome.RateLimited => "TSM istek limiti aşıldı; biraz sonra tekrar deneyin.",
                _ => "TSM'ye ulaşılamadı (" + (matches.Error ?? "bağlantı hatası") + ").",
            };
            return Result.Success(new TsmTestResult(false, message, null, null, none));
        }

        var all = matches.Value!;
        var matchViews = all.Select(m => new TsmMatchView(m.Id, m.Name, m.TaxPayerTitle, m.Csn)).ToList();
        var csn = target?.Csn;
        TsmMatchView? match = null;

        string resultMessage;
        // Precedence: a serial wins, then a stored all-devices match, then a single available
        // match, otherwise nothing is chosen. For example, all-devices with no stored match and
        // two matches falls to the last branch and asks the user to choose.
        if (!string.IsNullOrWhiteSpace(csn))
        {
            // Kasanın sicil no'su eşleşmelerden birinde mi.
            match = matchViews.FirstOrDefault(m => m.Csn.Any(c => string.Equals(c, csn, StringComparison.OrdinalIgnoreCase)));
            resultMessage = match is null
                ? "Giriş başarılı ama " + csn + " sicil no'lu cihaz hiçbir eşleşmede yok. TSM portalında cihazın şubeye eşli olduğunu kontrol edin."
                : $"Bağlantı başarılı: {csn} cihazı \"{match.Name}\" eşleşmesinde.";
        }
        else if (target is not null && target.AllDevices && !string.IsNullOrWhiteSpace(target.MatchId))
        {
            // "Tüm cihazlar": daha önce çözümlenmiş eşleşme hâlâ listede mi — değilse yeniden seçilmeli.
            match = matchViews.FirstOrDefault(m => m.Id == target.MatchId);
            // If the stored match has disappeared, nothing is chosen, so the stale match id stays
            // on the terminal until it is saved again.
            resultMessage = match is null
                ? "Giriş başarılı ama seçili eşleşme artık listede yok; listeden yeniden seçin."
                : $"Bağlantı başarılı: sipariş \"{match.Name}\" eşleşmesindeki tüm cihazlara ({match.Csn.Count}) gider.";
        }
        else if (target is not null && target.AllDevices && matchViews.Count == 1)
        {
            // With exactly one match in all-devices mode, it is picked automatically.
            match = matchViews[0];
            resultMessage = $"Bağlantı başarılı: sipariş \"{match.Name}\" eşleşmesindeki tüm cihazlara ({match.Csn.Count}) gider.";
        }
        else
        {
            resultMessage = matchViews.Count == 0
                ? "Giriş başarılı ama hesapta eşleşme (şube/cihaz grubu) yok."
                : "Giriş başarılı. Birden çok eşleşme var: listeden şubeyi seçip kaydedin.";
        }

        if (match is not null)
        {
            // The match is written in its own write scope. In all-devices mode csn is null here. A
            // false return from SetTerminalMatchAsync means the row was not updated.
            var wrote = await FiscalHelpers.WriteAsync(_uow, _logger, "TSM eşleşme", async () =>
                Result.Success(await _tsm.SetTerminalMatchAsync(terminalId, csn, match.Id, match.Name, _session.UserId, ct).ConfigureAwait(false)),
                ct).ConfigureAwait(false);

            // A write failure does not fail the test; it only appends a note asking the user to
            // retry.
            if (wrote.IsFailure || !wrote.Value)
            {
                resultMessage += " (Eşleşme kaydedilemedi: ayarlar bu arada değişti, testi tekrarlayın.)";
            }
        }

        // Ok reflects that a match was found, even if writing it back failed; the full list is
        // returned so the UI can offer a choice.
        return Result.Success(new TsmTestResult(match is not null, resultMessage, match?.Id, match?.Name, matchViews));
    }

    /// <summary>
    /// Reads the branch settings even when no register is resolved; a null target then yields empty
    /// target fields and AllDevices false.
    /// </summary>
    private async Task<Result<TsmSettingsView>> LoadAsync(CancellationToken ct)
    {
        var terminalId = await FiscalHelpers.ResolveTerminalAsync(_session, _cashSessions, _terminals, ct).ConfigureAwait(false);
        var settings = await _tsm.GetSettingsAsync(_session.BranchId, ct).ConfigureAwait(false);
        var target = terminalId is null ? null : await _tsm.GetTerminalAsync(terminalId.Value, ct).ConfigureAwait(false);

        // A whitespace-only stored value counts as no password, so no mask is shown.
        var hasPassword = !string.IsNullOrWhiteSpace(settings?.PasswordProtected);

        return Result.Success(new TsmSettingsView(
            _options.BaseUrl,
            settings?.Email,
            hasPassword ? Mask : null,
            hasPassword,
            target?.Csn,
            target?.AllDevices ?? false,
            target?.MatchId,
            target?.MatchName,
            target?.TestedAtUtc));
    }

    /// <summary>
    /// Wraps a validation error in a completed task, so early rejections in SaveAsync never open a
    /// unit of work.
    /// </summary>
    private static Task<Result<TsmSettingsView>> Fail(string message)
        => Task.FromResult(Result.Failure<TsmSettingsView>(Error.Validation(message)));
}
