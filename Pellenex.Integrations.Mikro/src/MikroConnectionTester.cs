/*
 * Checks whether the saved Mikro connection for the current session's branch works, without
 * writing anything to Mikro. Settings are loaded in a short transaction that is rolled back, then
 * an authenticated health check runs, followed by a one-row read from STOKLAR. The outcome of each
 * step is reported as flags plus a message inside a successful Result; a failed Result is returned
 * only when no usable connection settings exist. AuthHint adds a password-format suggestion to SQL
 * failure messages and flags them as a likely authentication problem when the error text contains
 * a known keyword.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Integrations.Mikro.Api;
using Pellenex.Integrations.Mikro.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Integrations.Mikro;

/// <summary>Diagnostic: authenticated HealthCheck + a read-only Mikro SQL (STOKLAR) with clear error texts (nothing is written to Mikro).</summary>
public sealed record MikroTestResult(bool Ok, bool HealthOk, bool SqlOk, string Message);

public sealed class MikroConnectionTester
{
    private readonly IUnitOfWork _uow;
    private readonly MikroStore _store;
    private readonly ISecretProtector _protector;
    private readonly IMikroApiClient _api;
    private readonly IPosSession _session;

    public MikroConnectionTester(IUnitOfWork uow, MikroStore store, ISecretProtector protector, IMikroApiClient api, IPosSession session)
    {
        _uow = uow;
        _store = store;
        _protector = protector;
        _api = api;
        _session = session;
    }

    /// <summary>When the error looks like a wrong password/username/authentication, suggest a password format change to the user.</summary>
    public static string AuthHint(string detail, string currentFormat)
    {
        var d = (detail ?? "").ToLowerInvariant();
        // Matching is a plain substring check on the lowercased text, so a detail such as "HTTP
        // 401 Unauthorized" hits both "401" and "unauthor"; Turkish words are listed in both
        // dotted and undotted spellings.
        string[] keys = { "şifre", "sifre", "kullanıcı", "kullanici", "yetki", "kimlik", "password", "login", "unauthor", "401", "403", "apikey", "api key" };
        var authLike = keys.Any(k => d.Contains(k));
        // The password-format sentence is appended in every case; only the leading authentication
        // warning depends on a keyword match.
        return (authLike ? "Kimlik doğrulanamadı olabilir. " : "")
            + "Şifre biçimini değiştirip tekrar deneyin (şu an: " + currentFormat + "; seçenekler: tarihli_md5, md5, duz).";
    }

    public async Task<Result<MikroTestResult>> TestAsync(CancellationToken ct = default)
    {
        // Reading settings needs an open unit of work, which is rolled back in finally because
        // nothing is written; the rollback uses CancellationToken.None so a cancelled test still
        // closes the transaction.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        MikroSettings? s;
        try { s = await _store.GetSettingsAsync(_session.BranchId, _protector, ct).ConfigureAwait(false); }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }

        if (s is null || !s.HasConnection)
            return Result.Failure<MikroTestResult>(Error.Validation("Önce Mikro bağlantı ayarlarını kaydedin."));
        var c = s.ToConnection();

        try
        {
            // A MikroTransportException or InvalidOperationException from either call becomes an
            // all-false result carrying the exception message instead of propagating.
            var hc = await _api.HealthCheckAsync(c, ct).ConfigureAwait(false);
            if (hc.IsError)
                return Result.Success(new MikroTestResult(false, false, false, "HealthCheck başarısız: " + (hc.ErrorMessage ?? hc.RawExcerpt)));

            // This runs only after a successful health check, so a failure here means the server
            // answered (HealthOk true) but the query was rejected.
            var sql = await _api.SqlReadAsync(c, "SELECT TOP 1 sto_kod FROM STOKLAR", ct).ConfigureAwait(false);
            if (sql.IsError)
            {
                var sqlErr = sql.ErrorMessage ?? sql.RawExcerpt;
                return Result.Success(new MikroTestResult(false, true, false,
                    "Sunucu yanıt verdi ama sorgu başarısız (kimlik/yetki?): " + sqlErr + " " + AuthHint(sqlErr, s.SifreBicimi)));
            }
            // An empty result set still counts as success; the message only notes that STOKLAR
            // came back empty.
            return Result.Success(new MikroTestResult(true, true, true,
                sql.Rows.Count > 0 ? "Bağlantı başarılı; stok kartları okunabiliyor." : "Bağlantı başarılı; ancak STOKLAR boş döndü."));
        }
        catch (MikroTransportException e) { return Result.Success(new MikroTestResult(false, false, false, e.Message)); }
        catch (InvalidOperationException e) { return Result.Success(new MikroTestResult(false, false, false, e.Message)); }
    }
}
