/*
 * Pulls customer accounts from a Mikro server through SQL reads and inserts or updates matching
 * local customers, recording each pull as a sync run with counters and a capped issue list.
 * RunAsync reads settings, takes a named lock, inserts the run, calls PullAsync, and then, in a
 * finally block, stores the finished run and releases the lock. Each of these steps opens its own
 * short unit-of-work transaction and rolls back in a finally block. PullAsync loads all local
 * customers once into a code lookup and a tax-number lookup, then pages through the query by the
 * last seen cari_kod. For each row it calls UpsertOneAsync, which matches, writes and marks the
 * customer's cari info "created" in one transaction per row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Parties;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Pellenex.Integrations.Mikro.Api;
using Pellenex.Integrations.Mikro.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Mikro.Stock;
using Microsoft.Extensions.Logging;


namespace Pellenex.Integrations.Mikro.Customers
{
    /// <summary>
    /// Mikro cari hesaplarını yerel müşterilere eşitler. Çekilen her kayıt cari bilgisinde
    /// <c>created</c> olarak işaretlenir; ad alanında çakışmada Mikro kazanır.
    /// </summary>
    public sealed class MikroCariPullService
    {
        /// <summary>
        /// Output of ParseRow: Name is an empty string when both title fields are blank, and the
        /// other fields are null when Mikro has no value for them.
        /// </summary>
        public sealed record ParsedCari(string Name, string TaxNo, string Phone, string Email, string Address, string VergiDairesi);

        /// <summary>
        /// Stored as the run's Kind.
        /// </summary>
        public const string RunKind = "cari_cek";
        /// <summary>
        /// A single lock name shared by every branch, so only one cari pull can hold it at a time.
        /// </summary>
        private const string LockName = "mikro-cari-cek";
        /// <summary>
        /// Upper bound on stored issue entries; later entries are dropped while the run counters
        /// keep counting.
        /// </summary>
        private const int MaxIssues = 200;

        private readonly IUnitOfWork _uow;
        private readonly MikroStore _store;
        private readonly ISecretProtector _protector;
        private readonly IMikroApiClient _api;
        private readonly ICustomerRepository _customers;
        private readonly IClock _clock;
        private readonly IPosSession _session;
        private readonly ILogger<MikroCariPullService> _logger;

        public MikroCariPullService(IUnitOfWork uow, MikroStore store, ISecretProtector protector, IMikroApiClient api, ICustomerRepository customers, IClock clock, IPosSession session, ILogger<MikroCariPullService> logger)
        {
            _uow = uow;
            _store = store;
            _protector = protector;
            _api = api;
            _customers = customers;
            _clock = clock;
            _session = session;
            _logger = logger;
        }

        public async Task<Result<MikroSyncRun>> RunAsync(Guid branchId, string trigger, CancellationToken ct = default)
        {
            // Settings are read in a throwaway transaction that is always rolled back, because
            // nothing is written here.
            await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
            MikroSettings? s;
            try { s = await _store.GetSettingsAsync(branchId, _protector, ct).ConfigureAwait(false); }
            finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
            if (s == null || !s.Enabled) return Result.Failure<MikroSyncRun>(Error.Validation("Mikro entegrasyonu etkin değil."));
            if (!s.HasConnection) return Result.Failure<MikroSyncRun>(Error.Validation("Mikro bağlantı ayarları eksik."));

            // The lock is taken before the outer try, so a Conflict return never reaches the
            // finally that unlocks a lock this call does not hold.
            await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
            bool locked;
            try { locked = await _store.TryLockAsync(LockName, ct).ConfigureAwait(false); }
            finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
            if (!locked) return Result.Failure<MikroSyncRun>(Error.Conflict("Başka bir Mikro cari çekme işlemi sürüyor."));

            // The run is built in memory first; the "running" status is what the finally block
            // checks to detect an exit that skipped the catches.
            var run = new MikroSyncRun { Id = Guid.NewGuid(), BranchId = branchId, Kind = RunKind, TriggerKind = trigger, Status = "running", StartedAtUtc = Now() };
            var issues = new List<(string Kod, string Level, string Message)>();
            try
            {
                await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
                try
                {
                    // Passes a cutoff two hours back, so runs still open from earlier calls can be
                    // closed before this run is inserted and committed.
                    await _store.FailStaleRunsAsync(Now().AddHours(-2), Now(), ct).ConfigureAwait(false);
                    await _store.InsertRunAsync(run, Now(), _session.UserId, ct).ConfigureAwait(false);
                    await _uow.CommitAsync(ct).ConfigureAwait(false);
                }
                finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }

                try
                {
                    // Transport and fatal errors are recorded on the run, and the method still
                    // returns Success. Callers must read run.Status, not the Result, to see a
                    // failed pull.
                    await PullAsync(s, run, issues, ct).ConfigureAwait(false);
                    run.Status = "completed";
                }
                catch (OperationCanceledException)
                {
                    run.Status = "failed";
                    run.ErrorCount++;
                    Add(issues, "", "error", "İşlem iptal edildi.");
                    throw;
                }
                catch (MikroTransportException ex)
                {
                    run.Status = "failed";
                    run.ErrorCount++;
                    Add(issues, "", "error", ex.Message);
                }
                catch (MikroCariPullFatalException ex)
                {
                    run.Status = "failed";
                    run.ErrorCount++;
                    Add(issues, "", "error", ex.Message);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Mikro cari çekme beklenmeyen hata");
                    run.Status = "failed";
                    run.ErrorCount++;
                    Add(issues, "", "error", "Beklenmeyen hata: " + ex.Message);
                }
                return Result.Success(run);
            }
            finally
            {
                // Status is still "running" only when an exception escaped outside the inner
                // catches, for example from the run-insert transaction. It is set to "failed" so
                // the stored run is not left open.
                if (run.Status == "running") run.Status = "failed";
                run.ErrorsJson = System.Text.Json.JsonSerializer.Serialize(issues.Select(i => new { kod = i.Kod, level = i.Level, message = i.Message }), Readable);
                try
                {
                    // CancellationToken.None lets a cancelled call still close its run. A failure
                    // here is only logged, so the unlock below still runs and the original
                    // exception is not replaced.
                    await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
                    try { await _store.FinishRunAsync(run, Now(), CancellationToken.None).ConfigureAwait(false); await _uow.CommitAsync(CancellationToken.None).ConfigureAwait(false); }
                    finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
                }
                catch (Exception ex) { _logger.LogError(ex, "Mikro cari çalıştırma kaydı kapatılamadı {RunId}", run.Id); }

                try
                {
                    // Unlock failures are logged as warnings and swallowed.
                    await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
                    try { await _store.UnlockAsync(LockName, CancellationToken.None).ConfigureAwait(false); }
                    finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
                }
                catch (Exception ex) { _logger.LogWarning(ex, "Mikro cari kilidi bırakılamadı"); }
            }
        }

        private async Task PullAsync(MikroSettings s, MikroSyncRun run, List<(string Kod, string Level, string Message)> issues, CancellationToken ct)
        {
            var conn = s.ToConnection();
            // The default query reads up to 1000 non-cancelled accounts whose code is greater than
            // {son}, ordered by code and joined to their billing address. A custom CariSql
            // replaces it entirely.
            var sql = string.IsNullOrWhiteSpace(s.CariSql)
                ? "SELECT TOP 1000 c.cari_kod, c.cari_unvan1, c.cari_unvan2, c.cari_VergiKimlikNo, c.cari_vdaire_no, c.cari_vdaire_adi, c.cari_EMail, c.cari_CepTel, a.adr_tel_bolge_kodu, a.adr_tel_no1, a.adr_cadde, a.adr_mahalle, a.adr_sokak, a.adr_ilce, a.adr_il " +
                  "FROM CARI_HESAPLAR c LEFT JOIN CARI_HESAP_ADRESLERI a ON a.adr_cari_kod = c.cari_kod AND a.adr_adres_no = c.cari_fatura_adres_no " +
                  "WHERE c.cari_kod > {son} AND ISNULL(c.cari_iptal,0)=0 ORDER BY c.cari_kod"
                : s.CariSql;
            // A custom query without {son} is treated as a single page, and the loop stops after
            // the first batch.
            var paged = sql.Contains("{son}", StringComparison.Ordinal);

            await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
            IReadOnlyList<Customer> all;
            try { all = await _customers.ListAsync(ct).ConfigureAwait(false); }
            finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
            // Maps trimmed ExternalCode to a customer Id; when several customers share a code, the
            // first listed one wins.
            var byCode = all.Where(c => !string.IsNullOrWhiteSpace(c.ExternalCode)).GroupBy(c => c.ExternalCode.Trim(), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.Ordinal);
            // Lists every Id per trimmed tax number, but only for customers without an external
            // code, so UpsertOneAsync can tell a unique match from an ambiguous one.
            var byTax = all.Where(c => string.IsNullOrWhiteSpace(c.ExternalCode) && !string.IsNullOrWhiteSpace(c.TaxNo)).GroupBy(c => c.TaxNo.Trim(), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Select(x => x.Id).ToList(), StringComparer.Ordinal);

            // Holds the highest code of the previous page and is substituted into {son} by
            // MikroSql.Fill.
            var last = "";
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var fetch = await _api.SqlReadAsync(conn, MikroSql.Fill(sql, last, null, 0, 0, null), ct).ConfigureAwait(false);
                if (fetch.IsError) throw new MikroCariPullFatalException("Cari sorgusu başarısız: " + (fetch.ErrorMessage ?? fetch.RawExcerpt));
                // Rows without a code are dropped before the page is counted or its last code
                // taken.
                var rows = fetch.Rows.Where(r => !string.IsNullOrWhiteSpace(MikroRow.Str(r, "cari_kod"))).ToList();
                if (rows.Count == 0) break;
                // The last row gives the next page boundary, which relies on the query ordering by
                // cari_kod.
                var serverLast = MikroRow.Str(rows[rows.Count - 1], "cari_kod").Trim();

                foreach (var row in rows)
                {
                    ct.ThrowIfCancellationRequested();
                    var kod = MikroRow.Str(row, "cari_kod").Trim();
                    // A failing row is counted and recorded but does not stop the batch; only
                    // cancellation escapes.
                    try
                    {
                        // Maps UpsertOneAsync's codes: 1 added, 2 updated, anything else skipped,
                        // including unchanged matches.
                        switch (await UpsertOneAsync(row, kod, byCode, byTax, issues, ct).ConfigureAwait(false))
                        {
                            case 1: run.AddedCount++; break;
                            case 2: run.UpdatedCount++; break;
                            default: run.SkippedCount++; break;
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        run.ErrorCount++;
                        Add(issues, kod, "error", ex.Message);
                        _logger.LogWarning(ex, "Mikro cari işlenemedi {Kod}", kod);
                    }
                }

                // Stops when the query is unpaged or the page did not advance. If a page ends on
                // the same code that was passed in as {son}, the next call would return the same
                // rows again.
                if (!paged || string.Equals(serverLast, last, StringComparison.Ordinal)) break;
                last = serverLast;
            }
        }

        /// <returns><c>1</c> eklendi, <c>2</c> güncellendi, <c>0</c> dokunulmadı.</returns>
        private async Task<int> UpsertOneAsync(
            IReadOnlyDictionary<string, System.Text.Json.JsonElement> row, string kod,
            Dictionary<string, Guid> byCode, Dictionary<string, List<Guid>> byTax,
            List<(string Kod, string Level, string Message)> issues, CancellationToken ct)
        {
            // Parsing happens before any transaction, so a blank title is skipped without opening
            // one.
            var parsed = ParseRow(row);
            if (string.IsNullOrWhiteSpace(parsed.Name))
            {
                Add(issues, kod, "skip", "Cari unvanı boş; atlandı.");
                return 0;
            }

            // One transaction per row. A failing row rolls back alone, and rows already committed
            // stay.
            await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
            try
            {
                // A match by Mikro code always takes priority over a match by tax number.
                Guid? id = byCode.TryGetValue(kod, out var known) ? known : null;
                // Links by tax number only when exactly one customer without a code has it. The
                // entry is then removed, so a second Mikro account with the same number inserts a
                // new customer. With two local customers sharing the number, Count is 2 and a new
                // customer is inserted.
                if (id is null && !string.IsNullOrEmpty(parsed.TaxNo) && byTax.TryGetValue(parsed.TaxNo, out var sameTax) && sameTax.Count == 1)
                {
                    id = sameTax[0];
                    byTax.Remove(parsed.TaxNo);
                    Add(issues, kod, "warn", "VKN/TCKN " + parsed.TaxNo + " ile mevcut müşteriye bağlandı.");
                }

                var now = Now();
                int result;
                if (id is null)
                {
                    // New customers start with zero balance and limit, TRY currency, and the Mikro
                    // code as ExternalCode.
                    var c = new Customer
                    {
                        Id = Guid.NewGuid(), Name = parsed.Name, Phone = parsed.Phone, TaxNo = parsed.TaxNo, Email = parsed.Email,
                        Address = parsed.Address, Balance = 0m, CreditLimit = 0m, Currency = "TRY", IsActive = true,
                        ExternalCode = kod, CreatedBy = _session.UserId, UpdatedBy = _session.UserId,
                    };
                    await _customers.InsertAsync(c, ct).ConfigureAwait(false);
                    id = c.Id;
                    // Later rows with the same code in this run then update this customer instead
                    // of inserting another.
                    byCode[kod] = c.Id;
                    result = 1;
                }
                else
                {
                    var c = await _customers.GetForUpdateAsync(id.Value, ct).ConfigureAwait(false);
                    // Returns before the commit, so the finally block's rollback discards the
                    // transaction.
                    if (c == null) { Add(issues, kod, "skip", "Eşleşen müşteri silinmiş; atlandı."); return 0; }
                    var changed = false;
                    // The title is always taken from Mikro when it differs; it is known to be
                    // non-blank here.
                    changed |= Set(c.Name, parsed.Name, v => c.Name = v);
                    // Other fields are overwritten only by non-blank Mikro values, so an empty
                    // Mikro field keeps the local data.
                    changed |= SetIfNotEmpty(c.Phone, parsed.Phone, v => c.Phone = v);
                    changed |= SetIfNotEmpty(c.TaxNo, parsed.TaxNo, v => c.TaxNo = v);
                    changed |= SetIfNotEmpty(c.Email, parsed.Email, v => c.Email = v);
                    changed |= SetIfNotEmpty(c.Address, parsed.Address, v => c.Address = v);
                    // Writing the code links a tax-matched customer, so later pulls find it
                    // through byCode.
                    if (!string.Equals(c.ExternalCode, kod, StringComparison.Ordinal)) { c.ExternalCode = kod; changed = true; }
                    if (changed)
                    {
                        c.UpdatedBy = _session.UserId;
                        await _customers.UpdateAsync(c, ct).ConfigureAwait(false);
                        byCode[kod] = c.Id;
                        result = 2;
                    }
                    else result = 0;
                }

                // Mikro kaynaklı kayıt: cari bilgisi "created" olarak işaretlenir.
                var info = await _store.GetCariInfoAsync(id.Value, ct).ConfigureAwait(false);
                // Cari info is written even for unchanged customers when it is missing, not
                // "created", has another code, or Mikro reports a different tax office. A blank
                // tax office alone never forces a write.
                if (info is null || info.State != "created" || info.CariKod != kod || (!string.IsNullOrEmpty(parsed.VergiDairesi) && info.VergiDairesi != parsed.VergiDairesi))
                    await _store.UpsertCariInfoAsync(id.Value, kod, "created", parsed.VergiDairesi, now, _session.UserId, ct).ConfigureAwait(false);

                await _uow.CommitAsync(ct).ConfigureAwait(false);
                return result;
            }
            finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
        }

        /// <summary>
        /// Ordinal comparison, so a case-only change still counts as changed; returns whether
        /// assign ran.
        /// </summary>
        private static bool Set(string current, string next, Action<string> assign)
        {
            if (string.Equals(current, next, StringComparison.Ordinal)) return false;
            assign(next);
            return true;
        }

        /// <summary>
        /// Like Set, but a null or whitespace next value never overwrites.
        /// </summary>
        private static bool SetIfNotEmpty(string current, string next, Action<string> assign)
        {
            if (string.IsNullOrWhiteSpace(next) || string.Equals(current, next, StringComparison.Ordinal)) return false;
            assign(next);
            return true;
        }

        /// <summary>
        /// Title is cari_unvan1 and cari_unvan2 joined with a space, skipping blanks. Tax number
        /// prefers cari_VergiKimlikNo over cari_vdaire_no and keeps only digits, so "TR 123-456"
        /// becomes "123456", and a value with no digits becomes null. Phone prefers the mobile
        /// number, else area code and number concatenated, so "212" and "5551234" give
        /// "2125551234". Address joins neighbourhood, street, lane and "district/province".
        /// </summary>
        public static ParsedCari ParseRow(IReadOnlyDictionary<string, System.Text.Json.JsonElement> row)
        {
            var unvan = string.Join(" ", new[] { TrimOrNull(MikroRow.Str(row, "cari_unvan1")), TrimOrNull(MikroRow.Str(row, "cari_unvan2")) }.Where(x => x != null));
            var tax = TrimOrNull(MikroRow.Str(row, "cari_VergiKimlikNo")) ?? TrimOrNull(MikroRow.Str(row, "cari_vdaire_no"));
            if (tax != null) tax = new string(tax.Where(char.IsDigit).ToArray());
            if (string.IsNullOrEmpty(tax)) tax = null;
            var phone = TrimOrNull(MikroRow.Str(row, "cari_CepTel")) ?? TrimOrNull(TrimOrNull(MikroRow.Str(row, "adr_tel_bolge_kodu")) + TrimOrNull(MikroRow.Str(row, "adr_tel_no1")));
            var place = string.Join("/", new[] { TrimOrNull(MikroRow.Str(row, "adr_ilce")), TrimOrNull(MikroRow.Str(row, "adr_il")) }.Where(x => x != null));
            var address = string.Join(" ", new[] { TrimOrNull(MikroRow.Str(row, "adr_mahalle")), TrimOrNull(MikroRow.Str(row, "adr_cadde")), TrimOrNull(MikroRow.Str(row, "adr_sokak")), TrimOrNull(place) }.Where(x => !string.IsNullOrEmpty(x)));
            return new ParsedCari(unvan, tax, phone, TrimOrNull(MikroRow.Str(row, "cari_EMail")), TrimOrNull(address), TrimOrNull(MikroRow.Str(row, "cari_vdaire_adi")));
        }

        /// <summary>
        /// Forces Kind to Utc on the clock value so stored timestamps carry an explicit kind.
        /// </summary>
        private DateTime Now() => DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
        /// <summary>
        /// Silently drops entries once MaxIssues is reached.
        /// </summary>
        private static void Add(List<(string, string, string)> issues, string kod, string level, string message) { if (issues.Count < MaxIssues) issues.Add((kod, level, message)); }
        private static readonly System.Text.Json.JsonSerializerOptions Readable = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        /// <summary>
        /// Turns null, empty and whitespace into null so the ?? fallbacks and Where filters in
        /// ParseRow treat them alike.
        /// </summary>
        internal static string TrimOrNull(string v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    /// <summary>Cari çekmeyi durduran hata; çalışma kaydına yazılır.</summary>
    public sealed class MikroCariPullFatalException : Exception
    {
        /// <summary>
        /// Thrown by PullAsync when the cari query returns an error; RunAsync catches it, marks the
        /// run failed and stores the message.
        /// </summary>
        public MikroCariPullFatalException(string message) : base(message) { }
    }
}
