/*
 * Links a Pellenex customer to a Mikro cari account and reads that account's balance.
 * EnsureCariAsync reads the customer and its mapping row, then loops over candidate codes:
 * AllocateAsync reserves a code, SetStateAsync records the send, the API call runs with no
 * transaction open, and FinishAsync stores the outcome, while ExistsAsync settles unclear cases.
 * Every step shares the one IUnitOfWork, so each begins and ends its own short transaction before
 * the next step starts. GetBalanceAsync finds the code the same way the early returns do, then
 * runs a balance query with a three-second timeout.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Parties;
using Pellenex.Integrations.Mikro.Api;
using Pellenex.Integrations.Mikro.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Mikro.Stock;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Integrations.Mikro.Customers;

/// <summary>
/// Pellenex müşterilerini Mikro cari hesaplarıyla eşler (müşteri senkronu).
///
/// Zaten eşlenmiş ise mevcut kod geri döner. Değilse yeni bir cari kodu üretilip eşleme satırına yazılır, satır "sending" olarak işaretlenir,
/// cari Mikro'ya gönderilir ve sonuç "created" olarak kaydedilir. Önceki bir gönderimin sonucu belirsiz kaldıysa kodun Mikro'da var olup
/// olmadığı sorgulanarak karar verilir.
/// </summary>
public sealed class MikroCariService
{
    /// <summary>
    /// Number of loop passes in EnsureCariAsync. Only the first two may drop a code that already
    /// belongs to another cari, so at most two taken codes are skipped before the call gives up.
    /// </summary>
    private const int MaxCodeAttempts = 3;

    private readonly IUnitOfWork _uow;
    private readonly MikroStore _store;
    /// <summary>
    /// Used only to read the stored settings in GetBalanceAsync; EnsureCariAsync receives its
    /// settings from the caller.
    /// </summary>
    private readonly ISecretProtector _secrets;
    private readonly IMikroApiClient _api;
    private readonly ICustomerRepository _customers;
    private readonly IClock _clock;
    private readonly IPosSession _session;
    private readonly ILogger<MikroCariService> _logger;

    public MikroCariService(IUnitOfWork uow, MikroStore store, ISecretProtector protector, IMikroApiClient api,
        ICustomerRepository customers, IClock clock, IPosSession session, ILogger<MikroCariService> logger)
    {
        _uow = uow;
        _store = store;
        _secrets = protector;
        _api = api;
        _customers = customers;
        _clock = clock;
        _session = session;
        _logger = logger;
    }

    /// <summary>Müşterinin Mikro cari kodunu döndürür; gerekirse açar. Cari gönderimi kapalı ise boş döner (hata değil).</summary>
    public async Task<Result<string>> EnsureCariAsync(MikroSettings s, Guid customerId, CancellationToken ct = default)
    {
        // This transaction exists only so both reads see committed data. It is rolled back in the
        // finally block because nothing is written here.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        Customer? customer;
        MikroStore.CariInfo? info;

        try
        {
            customer = await _customers.GetByIdAsync(customerId, ct).ConfigureAwait(false);
            info = await _store.GetCariInfoAsync(customerId, ct).ConfigureAwait(false);
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }

        if (customer is null)
            return Result.Failure<string>(Error.NotFound("Müşteri"));

        // A manually set ExternalCode takes precedence over any mapping row, whatever state that
        // row is in.
        if (!string.IsNullOrWhiteSpace(customer.ExternalCode))
            return Result.Success(customer.ExternalCode.Trim());

        if (info?.State == "created")
            return Result.Success(info.CariKod);

        // Success with a null value tells the caller there is no cari without reporting an error.
        if (!s.CariGonder)
            return Result.Success<string>(null);

        var conn = s.ToConnection();

        var code = info?.CariKod;
        // A row still in "sending" means an earlier send may or may not have reached Mikro, so
        // this pass must check Mikro before trusting a failure.
        var resend = info?.State == "sending";

        for (var attempt = 0; attempt < MaxCodeAttempts; attempt++)
        {
            if (code is null)
            {
                code = await AllocateAsync(s, customerId, ct).ConfigureAwait(false);
                resend = false; // taze kod, bu turda henüz gönderilmedi
            }

            // A transport failure leaves the row in "sending", so the next EnsureCariAsync call
            // sets resend and checks Mikro for the code first.
            try
            {
                // Önceki gönderim Mikro'ya ulaşmış olabilir: kod Mikro'da varsa yalnızca eşleme tamamlanır.
                if (resend && await ExistsAsync(conn, code, ct).ConfigureAwait(false))
                    return await FinishAsync(customerId, code, ct).ConfigureAwait(false);

                // Recorded before the API call, so a crash or lost response after this point
                // leaves a trace that the next run can resolve.
                await SetStateAsync(customerId, code, "sending", ct).ConfigureAwait(false);

                var response = await _api.SaveCariAsync(conn, BuildCari(s, customer, code, info?.VergiDairesi), ct).ConfigureAwait(false);

                if (!response.IsError)
                    return await FinishAsync(customerId, code, ct).ConfigureAwait(false);

                // "Cari kodu mevcut." — önceki gönderim Mikro'ya işlenmiş olabilir.
                if (resend && await ExistsAsync(conn, code, ct).ConfigureAwait(false))
                    return await FinishAsync(customerId, code, ct).ConfigureAwait(false);

                // On the last pass (attempt 2 of 0..2) this check is skipped and the Mikro error
                // is returned as is.
                if (attempt < MaxCodeAttempts - 1 && await ExistsAsync(conn, code, ct).ConfigureAwait(false))
                {
                    _logger.LogWarning("Mikro cari kodu {Kod} başka bir cariye ait; yeni kod üretiliyor.", code);
                    // A null code makes the next pass call AllocateAsync, which overwrites this
                    // customer's mapping row with a fresh code in "allocated" state.
                    code = null;
                    continue;
                }

                // The row stays in "sending", so a later call rechecks Mikro before sending again.
                return Result.Failure<string>(Error.Unexpected($"Mikro cari açılamadı: {response.ErrorMessage ?? response.RawExcerpt}"));
            }
            catch (MikroTransportException ex)
            {
                // Mikro cariyi açmış olsa da yanıt alınamamış olabilir.
                return Result.Failure<string>(Error.Unexpected($"Mikro cari açma yanıtı belirsiz ({ex.Message}); sonraki denemede doğrulanacak."));
            }
        }

        return Result.Failure<string>(Error.Unexpected("Mikro cari kodu üretilemedi."));
    }

    /// <summary>Yeni bir cari kodu üretir, eşleme satırını ayrı bir transaction ile "allocated" olarak yazar ve kodu döndürür.</summary>
    private async Task<string> AllocateAsync(MikroSettings s, Guid customerId, CancellationToken ct)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            // The sequence number comes from the store for this branch. Its transaction commits
            // before the code is used, so the number stays reserved even if the send later fails.
            var no = await _store.NextCariSiraAsync(s.BranchId, Now(), ct).ConfigureAwait(false);
            // Example: prefix "C", number 42 and 5 digits give "C00042". Math.Max keeps the digit
            // count at 1 or more, so a zero or negative setting still yields a valid format
            // string.
            var code = s.CariKodOnek + no.ToString("D" + Math.Max(1, s.CariKodHane), System.Globalization.CultureInfo.InvariantCulture);

            await _store.UpsertCariInfoAsync(customerId, code, "allocated", null, Now(), _session.UserId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            return code;
        }
        finally
        {
            // Ends the transaction when any step before the commit throws; it runs after a
            // successful commit too.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>Eşleme satırının durumunu ayrı bir transaction içinde yazar.
    /// Mikro çağrısı bundan sonra transaction dışarısında yapılır — ağ isteği sunucu bağlantısını uzun bloke etmesin diye.</summary>
    private async Task SetStateAsync(Guid customerId, string code, string state, CancellationToken ct)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            await _store.UpsertCariInfoAsync(customerId, code, state, null, Now(), _session.UserId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>Müşterinin ExternalCode'u boşsa kodu yazar ve eşlemeyi "created" olarak kaydeder; dolu bir ExternalCode'a dokunmaz.</summary>
    private async Task<Result<string>> FinishAsync(Guid customerId, string code, CancellationToken ct)
    {
        // Beginning this transaction ignores the caller's token, while the later reads and writes
        // still honour ct.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);

        try
        {
            var customer = await _customers.GetForUpdateAsync(customerId, ct).ConfigureAwait(false);

            // If the customer is gone, only the mapping row is marked "created".
            if (customer is not null && string.IsNullOrWhiteSpace(customer.ExternalCode))
            {
                customer.ExternalCode = code;
                customer.UpdatedBy = _session.UserId;
                await _customers.UpdateAsync(customer, ct).ConfigureAwait(false);
            }

            // Written even when ExternalCode was already set, so the row always ends in "created"
            // for this code.
            await _store.UpsertCariInfoAsync(customerId, code, "created", null, Now(), _session.UserId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            return Result.Success(code);
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async Task<bool> ExistsAsync(MikroConnection conn, string code, CancellationToken ct)
    {
        var r = await _api.SqlReadAsync(conn, "SELECT TOP 1 cari_kod FROM CARI_HESAPLAR WHERE cari_kod = " + MikroSql.Literal(code), ct).ConfigureAwait(false);
        // A failed SQL read counts as "not found". At the resend checks this leads to a fresh
        // send, and at the collision check it leads to returning the Mikro error.
        return !r.IsError && r.Rows.Count > 0;
    }

    /// <summary>Mikro cari kaydının alanlarını hazırlar.</summary>
    public static Dictionary<string, object?> BuildCari(MikroSettings s, Customer c, string code, string? vergiDairesi)
    {
        var cari = new Dictionary<string, object?>
        {
            ["cari_kod"] = code,
            ["cari_unvan1"] = Cut(c.Name, 127)
        };

        if (!string.IsNullOrWhiteSpace(c.Phone)) cari["cari_CepTel"] = Cut(c.Phone, 20);
        if (!string.IsNullOrWhiteSpace(c.Email)) cari["cari_EMail"] = Cut(c.Email, 127);
        if (!string.IsNullOrWhiteSpace(vergiDairesi)) cari["cari_vdaire_adi"] = Cut(vergiDairesi, 50);

        // VKN alanı (bkz. MikroSettings.EbelgeAlanlari).
        if (!string.IsNullOrWhiteSpace(c.TaxNo))
        {
            // The VKN column name comes from the settings. Example: if the "cari_vkn_alani" key is
            // missing or blank, the tax number goes into "cari_vdaire_no".
            var alan = s.EbelgeAlanlari.TryGetValue("cari_vkn_alani", out var a) && !string.IsNullOrWhiteSpace(a) ? a : "cari_vdaire_no";
            cari[alan] = Cut(c.TaxNo, 15);
        }

        if (!string.IsNullOrWhiteSpace(c.Address))
        {
            // Fatura ve sevk adresi olarak ilk adres kullanılır.
            cari["cari_fatura_adres_no"] = 1;
            // Both numbers point to the single address sent in the "adres" array below.
            cari["cari_sevk_adres_no"] = 1;
            var a = new Dictionary<string, object?> { ["adr_cadde"] = Cut(c.Address, 127) };
            // The address phone is cut to 15 characters, while the cari's mobile field allows 20.
            if (!string.IsNullOrWhiteSpace(c.Phone)) a["adr_tel_no1"] = Cut(c.Phone, 15);
            cari["adres"] = new object[] { a };
        }

        return cari;
    }

    /// <summary>
    /// Cari hesap bakiyesini Mikro SQL'inden okur. Yazma yolundaki <see cref="EnsureCariAsync"/> ile aynı eşleme kullanılır.
    ///
    /// Sorgu Mikro modülünün ayarından gelir (<see cref="MikroSettings.CariBakiyeSql"/>); boşsa cari hareket tablosundan bakiyeyi toplayan
    /// varsayılan sorgu kullanılır. Mikro okunamazsa <see cref="MikroBalanceResult"/> ile hata nedeni döner.
    /// </summary>
    public async Task<MikroBalanceResult> GetBalanceAsync(Guid customerId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        Customer? customer;
        MikroSettings? s;
        string? code;

        try
        {
            // Settings are loaded for the session's branch rather than passed in, as
            // EnsureCariAsync receives them.
            s = await _store.GetSettingsAsync(_session.BranchId, _secrets, ct).ConfigureAwait(false);
            customer = await _customers.GetByIdAsync(customerId, ct).ConfigureAwait(false);

            if (customer is null)
                code = null;
            else if (!string.IsNullOrWhiteSpace(customer.ExternalCode))
                code = customer.ExternalCode.Trim();
            else
            {
                var info = await _store.GetCariInfoAsync(customerId, ct).ConfigureAwait(false);
                // A code still in "allocated" or "sending" is not treated as a usable cari.
                code = info?.State == "created" ? info.CariKod : null;
            }
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }

        // A disabled or incomplete setup returns no error message, but it still passes along any
        // code it found.
        if (s is null || !s.Enabled || !s.HasConnection || !s.CariBakiyeGoster)
            return new MikroBalanceResult(false, null, code, null);

        if (string.IsNullOrWhiteSpace(code))
            return new MikroBalanceResult(false, null, null, "Müşterinin Mikro cari kodu yok.");

        try
        {
            // The `with` expression copies the connection with a 3-second timeout, leaving the
            // settings' own timeout unchanged for other calls.
            var conn = s.ToConnection() with { TimeoutSeconds = 3 };   // ödeme ekranı beklemesin

            var sql = string.IsNullOrWhiteSpace(s.CariBakiyeSql)
                ? "SELECT SUM(CASE WHEN cha_tip = 0 THEN cha_meblag ELSE -cha_meblag END) AS bakiye"
                  + " FROM CARI_HESAP_HAREKETLERI WHERE cha_kod = {kod} AND ISNULL(cha_iptal,0)=0"
                : s.CariBakiyeSql;

            // The customer code is passed to MikroSql.Fill together with the query; the default
            // text carries the {kod} placeholder for it.
            var response = await _api.SqlReadAsync(conn, MikroSql.Fill(sql, null, null, 0, 0, code), ct).ConfigureAwait(false);

            if (response.IsError)
                return new MikroBalanceResult(false, null, code, "Mikro bakiyesi okunamadı: " + (response.ErrorMessage ?? response.RawExcerpt));

            var r = response.Rows.FirstOrDefault();
            // Önce "bakiye" takma adı, değilse değeri sayısal olan ilk sütun — kullanıcıdan sütun adı zorunlu kılınmasın diye.
            var bakiye = r is null ? (decimal?)null : MikroRow.Num(r, "bakiye") ?? r.Keys.Select(k => MikroRow.Num(r, k)).FirstOrDefault(v => v.HasValue);

            // A query that returns no rows, or a row with no numeric column, is reported as a
            // successful read with a balance of 0.
            return new MikroBalanceResult(true, bakiye ?? 0m, code, null);
        }
        catch (MikroTransportException ex)
        {
            return new MikroBalanceResult(false, null, code, ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            // Reported as a failed read with its message, the same way as a transport error, so
            // the caller gets a result instead of an exception.
            return new MikroBalanceResult(false, null, code, ex.Message);
        }
    }

    /// <summary>
    /// Marks the clock value as UTC whatever Kind it arrives with, so stored timestamps are all the
    /// same kind.
    /// </summary>
    private DateTime Now() => DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);

    /// <summary>
    /// Keeps the first max characters; for example, a 130-character name becomes 127 characters for
    /// cari_unvan1.
    /// </summary>
    private static string Cut(string v, int max) => v.Length > max ? v[..max] : v;
}
