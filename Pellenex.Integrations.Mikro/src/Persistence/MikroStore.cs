using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Integrations.Mikro;
using Pellenex.Integrations.Mikro.Settings;
using Dapper;

namespace Pellenex.Integrations.Mikro.Persistence;

/// <summary>Entegrasyon persistence'i — her zaman tenant'ta. SQL burada; servisler saf.</summary>
public sealed class MikroStore
{
    /// <summary>
    /// Default serializer options, shared by the settings read and write paths so the jsonb maps
    /// are written and read back with the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new();
    /// <summary>
    /// Supplies both the connection and the current transaction. Every method uses this connection,
    /// so the lock calls and the queue updates all run in the same database session.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;

    /// <summary>
    /// Holds no state of its own beyond these two dependencies, so the store is only as scoped as
    /// the unit of work and tenant context it is given.
    /// </summary>
    public MikroStore(IUnitOfWork uow, ITenantContext tenant)
    {
        _uow = uow;
        _tenant = tenant;
    }

    /// <summary>
    /// Wraps each statement so it joins the unit of work's transaction and honours the caller's
    /// cancellation token. Because every method goes through this helper, a rollback of the unit of
    /// work also undoes any queue or settings writes made here.
    /// </summary>
    private CommandDefinition Cmd(string sql, object? p = null, CancellationToken ct = default) =>
        new(sql, p, _uow.Transaction, cancellationToken: ct);

    // ---------- Ayarlar ----------
    // SELECT listesi.
    private const string SettingsColumns = """
        id AS Id, branch_id AS BranchId, enabled AS Enabled, base_url AS BaseUrl,
        api_key AS ApiKey, firma_kodu AS FirmaKodu, calisma_yili AS CalismaYili, kullanici_kodu AS KullaniciKodu, sifre AS Sifre,
        timeout_sn AS TimeoutSn, depo_no AS DepoNo, fiyat_liste_no AS FiyatListeNo, fiyat_kdv_dahil AS FiyatKdvDahil,
        vergi_eslesme::text AS VergiEslesme, pellenex_price_list_id AS PellenexPriceListId, miktar_esitle AS MiktarEsitle,
        cekme_araligi_dk AS CekmeAraligiDk, stok_sql AS StokSql, miktar_sql AS MiktarSql, satis_gonder AS SatisGonder,
        satis_baslangic_utc AS SatisBaslangicUtc, perakende_cari_kodu AS PerakendeCariKodu, evrak_seri AS EvrakSeri,
        evrak_kodlari::text AS EvrakKodlari,
        sifre_bicimi AS SifreBicimi, cari_cek AS CariCek, cari_sql AS CariSql, cari_gonder AS CariGonder, cari_kod_onek AS CariKodOnek,
        cari_kod_hane AS CariKodHane, cari_kod_sira AS CariKodSira, cari_bakiye_goster AS CariBakiyeGoster, cari_bakiye_sql AS CariBakiyeSql,
        tahsilat_gonder AS TahsilatGonder, kasa_kodlari::text AS KasaKodlari, iade_gonder AS IadeGonder, ebelge_mikro AS EbelgeMikro,
        ebelge_alanlari::text AS EbelgeAlanlari, ebelge_baslangic_utc AS EbelgeBaslangicUtc
        """;

    /// <summary>Şube ayarı; secret'lar çözülmüş olarak döner. Yoksa null.</summary>
    public async Task<MikroSettings?> GetSettingsAsync(Guid branchId, ISecretProtector protector, CancellationToken ct = default)
    {
        // QuerySingleOrDefaultAsync throws when more than one row comes back, so LIMIT 1 keeps a
        // second live row for the branch from failing the read. The jsonb columns are cast to text
        // in SettingsColumns so that they map onto the string properties of SettingsRow.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<SettingsRow>(
            Cmd($"SELECT {SettingsColumns} FROM mikro_settings WHERE tenant_id = @T AND branch_id = @B AND is_deleted = false LIMIT 1;",
                new { T = _tenant.TenantId, B = branchId }, ct)).ConfigureAwait(false);
        // No live settings row for this tenant and branch means the integration has no
        // configuration there, and callers receive null instead of defaults.
        if (row is null) return null;
        // ApiKey and Sifre are unprotected with the caller's protector here, so the returned
        // object carries plain secrets. For each jsonb map, a stored JSON null deserializes to
        // null and is replaced by an empty dictionary.
        return new MikroSettings
        {
            Id = row.Id, BranchId = row.BranchId, Enabled = row.Enabled, BaseUrl = row.BaseUrl,
            ApiKey = protector.Unprotect(row.ApiKey), FirmaKodu = row.FirmaKodu, CalismaYili = row.CalismaYili,
            KullaniciKodu = row.KullaniciKodu, Sifre = protector.Unprotect(row.Sifre), TimeoutSn = row.TimeoutSn,
            DepoNo = row.DepoNo, FiyatListeNo = row.FiyatListeNo, FiyatKdvDahil = row.FiyatKdvDahil,
            VergiEslesme = JsonSerializer.Deserialize<Dictionary<string, decimal>>(row.VergiEslesme, JsonOpts) ?? new(),
            PellenexPriceListId = row.PellenexPriceListId, MiktarEsitle = row.MiktarEsitle,
            CekmeAraligiDk = row.CekmeAraligiDk, StokSql = row.StokSql, MiktarSql = row.MiktarSql,
            SatisGonder = row.SatisGonder, SatisBaslangicUtc = row.SatisBaslangicUtc,
            PerakendeCariKodu = row.PerakendeCariKodu, EvrakSeri = row.EvrakSeri,
            EvrakKodlari = JsonSerializer.Deserialize<Dictionary<string, int>>(row.EvrakKodlari, JsonOpts) ?? new(),
            SifreBicimi = row.SifreBicimi, CariCek = row.CariCek, CariSql = row.CariSql, CariGonder = row.CariGonder,
            CariKodOnek = row.CariKodOnek, CariKodHane = row.CariKodHane, CariKodSira = row.CariKodSira,
            CariBakiyeGoster = row.CariBakiyeGoster, CariBakiyeSql = row.CariBakiyeSql,
            TahsilatGonder = row.TahsilatGonder,
            KasaKodlari = JsonSerializer.Deserialize<Dictionary<string, string>>(row.KasaKodlari, JsonOpts) ?? new(),
            IadeGonder = row.IadeGonder, EbelgeMikro = row.EbelgeMikro,
            EbelgeAlanlari = JsonSerializer.Deserialize<Dictionary<string, string>>(row.EbelgeAlanlari, JsonOpts) ?? new(),
            EbelgeBaslangicUtc = row.EbelgeBaslangicUtc
        };
    }

    /// <summary>
    /// Flat mapping target for the settings SELECT. Property names must match the aliases in
    /// SettingsColumns, because Dapper binds columns by name.
    /// </summary>
    private sealed class SettingsRow
    {
        public Guid Id { get; set; }
        public Guid BranchId { get; set; }
        public bool Enabled { get; set; }
        public string BaseUrl { get; set; } = "";
        /// <summary>
        /// Holds the protected form exactly as stored; GetSettingsAsync turns it into the plain
        /// key.
        /// </summary>
        public string ApiKey { get; set; } = "";
        public string FirmaKodu { get; set; } = "";
        public int CalismaYili { get; set; }
        public string KullaniciKodu { get; set; } = "";
        /// <summary>
        /// Protected form, like ApiKey, and unprotected by the same protector when the settings are
        /// built.
        /// </summary>
        public string Sifre { get; set; } = "";
        public int TimeoutSn { get; set; }
        public int DepoNo { get; set; }
        public int FiyatListeNo { get; set; }
        public bool FiyatKdvDahil { get; set; }
        /// <summary>
        /// Raw jsonb text for the tax mapping, deserialized to string→decimal. The "{}" initializer
        /// only matters if no value is assigned during mapping.
        /// </summary>
        public string VergiEslesme { get; set; } = "{}";
        public Guid? PellenexPriceListId { get; set; }
        public bool MiktarEsitle { get; set; }
        public int CekmeAraligiDk { get; set; }
        /// <summary>
        /// Nullable, and passed through to MikroSettings unchanged.
        /// </summary>
        public string? StokSql { get; set; }
        public string? MiktarSql { get; set; }
        public bool SatisGonder { get; set; }
        public DateTime? SatisBaslangicUtc { get; set; }
        public string PerakendeCariKodu { get; set; } = "";
        public string EvrakSeri { get; set; } = "";
        /// <summary>
        /// Raw jsonb text deserialized to string→int in GetSettingsAsync.
        /// </summary>
        public string EvrakKodlari { get; set; } = "{}";
        /// <summary>
        /// Initial value before mapping. A value read from the column replaces it.
        /// </summary>
        public string SifreBicimi { get; set; } = "tarihli_md5";
        public bool CariCek { get; set; }
        public string? CariSql { get; set; }
        public bool CariGonder { get; set; }
        public string CariKodOnek { get; set; } = "";
        public int CariKodHane { get; set; }
        /// <summary>
        /// Counter that NextCariSiraAsync raises in a single UPDATE … RETURNING. For example, a
        /// stored 41 becomes 42 and 42 is returned, so two concurrent callers cannot receive the
        /// same number.
        /// </summary>
        public int CariKodSira { get; set; }
        public bool CariBakiyeGoster { get; set; }
        public string? CariBakiyeSql { get; set; }
        public bool TahsilatGonder { get; set; }
        /// <summary>
        /// Raw jsonb text deserialized to string→string.
        /// </summary>
        public string KasaKodlari { get; set; } = "{}";
        public bool IadeGonder { get; set; }
        public bool EbelgeMikro { get; set; }
        /// <summary>
        /// Raw jsonb text deserialized to string→string, in the same way as KasaKodlari.
        /// </summary>
        public string EbelgeAlanlari { get; set; } = "{}";
        public DateTime? EbelgeBaslangicUtc { get; set; }
    }

    /// <summary>Ayar yaz (upsert). Secret'lar korunmuş halde gelir.</summary>
    public Task UpsertSettingsAsync(MikroSettings s, string apiKeyStored, string sifreStored, Guid? userId, DateTime nowUtc, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd($"""

            INSERT INTO mikro_settings
              (id, tenant_id, branch_id, enabled, base_url, api_key, firma_kodu, calisma_yili, kullanici_kodu, sifre, timeout_sn,
               depo_no, fiyat_liste_no, fiyat_kdv_dahil, vergi_eslesme, pellenex_price_list_id, miktar_esitle, cekme_araligi_dk,
               stok_sql, miktar_sql, satis_gonder, satis_baslangic_utc, perakende_cari_kodu, evrak_seri, evrak_kodlari,
               sifre_bicimi, cari_cek, cari_sql, cari_gonder, cari_kod_onek, cari_kod_hane, cari_kod_sira, cari_bakiye_goster,
               cari_bakiye_sql, tahsilat_gonder, kasa_kodlari, iade_gonder, ebelge_mikro, ebelge_alanlari, ebelge_baslangic_utc,
               created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES
              (@Id, @T, @B, @Enabled, @BaseUrl, @ApiKey, @FirmaKodu, @CalismaYili, @KullaniciKodu, @Sifre, @TimeoutSn,
               @DepoNo, @FiyatListeNo, @FiyatKdvDahil, @Vergi::jsonb, @PellenexPriceListId, @MiktarEsitle, @CekmeAraligiDk,
               @StokSql, @MiktarSql, @SatisGonder, @SatisBaslangicUtc, @PerakendeCariKodu, @EvrakSeri, @Evrak::jsonb,
               @SifreBicimi, @CariCek, @CariSql, @CariGonder, @CariKodOnek, @CariKodHane, @CariKodSira, @CariBakiyeGoster,
               @CariBakiyeSql, @TahsilatGonder, @Kasa::jsonb, @IadeGonder, @EbelgeMikro, @EbelgeAlanlari::jsonb, @EbelgeBaslangicUtc,
               @Now, @User, @Now, @User, 0, false)
            ON CONFLICT (tenant_id, branch_id) WHERE is_deleted = false
            DO UPDATE SET
               enabled = EXCLUDED.enabled, base_url = EXCLUDED.base_url, api_key = EXCLUDED.api_key, firma_kodu = EXCLUDED.firma_kodu,
               calisma_yili = EXCLUDED.calisma_yili, kullanici_kodu = EXCLUDED.kullanici_kodu, sifre = EXCLUDED.sifre,
               timeout_sn = EXCLUDED.timeout_sn, depo_no = EXCLUDED.depo_no, fiyat_liste_no = EXCLUDED.fiyat_liste_no,
               fiyat_kdv_dahil = EXCLUDED.fiyat_kdv_dahil, vergi_eslesme = EXCLUDED.vergi_eslesme,
               pellenex_price_list_id = EXCLUDED.pellenex_price_list_id, miktar_esitle = EXCLUDED.miktar_esitle,
               cekme_araligi_dk = EXCLUDED.cekme_araligi_dk, stok_sql = EXCLUDED.stok_sql, miktar_sql = EXCLUDED.miktar_sql,
               satis_gonder = EXCLUDED.satis_gonder, satis_baslangic_utc = EXCLUDED.satis_baslangic_utc,
               perakende_cari_kodu = EXCLUDED.perakende_cari_kodu, evrak_seri = EXCLUDED.evrak_seri,
               evrak_kodlari = EXCLUDED.evrak_kodlari,
               sifre_bicimi = EXCLUDED.sifre_bicimi, cari_cek = EXCLUDED.cari_cek, cari_sql = EXCLUDED.cari_sql,
               cari_gonder = EXCLUDED.cari_gonder, cari_kod_onek = EXCLUDED.cari_kod_onek, cari_kod_hane = EXCLUDED.cari_kod_hane,
               cari_kod_sira = EXCLUDED.cari_kod_sira, cari_bakiye_goster = EXCLUDED.cari_bakiye_goster,
               cari_bakiye_sql = EXCLUDED.cari_bakiye_sql, tahsilat_gonder = EXCLUDED.tahsilat_gonder,
               kasa_kodlari = EXCLUDED.kasa_kodlari, iade_gonder = EXCLUDED.iade_gonder, ebelge_mikro = EXCLUDED.ebelge_mikro,
               ebelge_alanlari = EXCLUDED.ebelge_alanlari, ebelge_baslangic_utc = EXCLUDED.ebelge_baslangic_utc, updated_at_utc = @Now, updated_by = @User;
            """,
            new
            {
                Id = s.Id == Guid.Empty ? Guid.NewGuid() : s.Id, T = _tenant.TenantId, B = s.BranchId,
                s.Enabled, s.BaseUrl, ApiKey = apiKeyStored, s.FirmaKodu, s.CalismaYili, s.KullaniciKodu, Sifre = sifreStored,
                s.TimeoutSn, s.DepoNo, s.FiyatListeNo, s.FiyatKdvDahil,
                Vergi = JsonSerializer.Serialize(s.VergiEslesme, JsonOpts), s.PellenexPriceListId, s.MiktarEsitle,
                s.CekmeAraligiDk, s.StokSql, s.MiktarSql, s.SatisGonder, s.SatisBaslangicUtc,
                s.PerakendeCariKodu, s.EvrakSeri,
                Evrak = JsonSerializer.Serialize(s.EvrakKodlari, JsonOpts),
                s.SifreBicimi, s.CariCek, s.CariSql, s.CariGonder, s.CariKodOnek, s.CariKodHane, s.CariKodSira,
                s.CariBakiyeGoster, s.CariBakiyeSql, s.TahsilatGonder,
                Kasa = JsonSerializer.Serialize(s.KasaKodlari, JsonOpts),
                s.IadeGonder, s.EbelgeMikro,
                EbelgeAlanlari = JsonSerializer.Serialize(s.EbelgeAlanlari, JsonOpts), s.EbelgeBaslangicUtc,
                Now = nowUtc, User = userId
            }, ct));

    /// <summary>Entegrasyonu açık olan şubeler.</summary>
    public async Task<IReadOnlyList<Guid>> ListEnabledBranchesAsync(CancellationToken ct = default) =>
        (await _uow.Connection.QueryAsync<Guid>(
            Cmd("SELECT branch_id FROM mikro_settings WHERE tenant_id = @T AND is_deleted = false AND enabled = true;",
                new { T = _tenant.TenantId }, ct)).ConfigureAwait(false)).ToList();

    // ---------- Ürün eşleme ----------
    public async Task<Dictionary<string, Guid>> GetMapAsync(IReadOnlyCollection<string> stoKods, CancellationToken ct = default)
    {
        // The codes are passed as an array and matched with ANY, so the whole batch is answered in
        // one round trip. An empty collection matches nothing and yields an empty dictionary.
        var rows = await _uow.Connection.QueryAsync<(string StoKod, Guid ProductId)>(
            Cmd("SELECT sto_kod AS StoKod, product_id AS ProductId FROM mikro_product_map WHERE tenant_id = @T AND is_deleted = false AND sto_kod = ANY(@K);",
                new { T = _tenant.TenantId, K = stoKods.ToArray() }, ct)).ConfigureAwait(false);
        // The ordinal comparer makes lookups exact and case-sensitive, so "AB1" and "ab1" are
        // different keys. ToDictionary throws if two returned rows share a sto_kod.
        return rows.ToDictionary(r => r.StoKod, r => r.ProductId, StringComparer.Ordinal);
    }

    /// <summary>
    /// ON CONFLICT has no target here, so any unique violation is silently skipped. An existing
    /// mapping is left untouched, including its last_pulled_utc; TouchMapAsync is the method that
    /// refreshes that.
    /// </summary>
    public Task InsertMapAsync(Guid productId, string stoKod, DateTime nowUtc, Guid? userId, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd("""

            INSERT INTO mikro_product_map (id, tenant_id, product_id, sto_kod, last_pulled_utc, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES (@Id, @T, @P, @K, @Now, @Now, @U, @Now, @U, 0, false)
            ON CONFLICT DO NOTHING;
            """,
            new { Id = Guid.NewGuid(), T = _tenant.TenantId, P = productId, K = stoKod, Now = nowUtc, U = userId }, ct));

    /// <summary>
    /// Refreshes the pull timestamp of a live mapping. If no live row has this code, nothing is
    /// updated and no error is raised.
    /// </summary>
    public Task TouchMapAsync(string stoKod, DateTime nowUtc, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd(
            "UPDATE mikro_product_map SET last_pulled_utc = @Now, updated_at_utc = @Now WHERE tenant_id = @T AND sto_kod = @K AND is_deleted = false;",
            new { T = _tenant.TenantId, K = stoKod, Now = nowUtc }, ct));

    /// <summary>Tüm sto_kod → product_id eşlemeleri.</summary>
    public async Task<IReadOnlyList<(string StoKod, Guid ProductId)>> ListMapAsync(CancellationToken ct = default) =>
        (await _uow.Connection.QueryAsync<(string StoKod, Guid ProductId)>(
            Cmd("SELECT sto_kod AS StoKod, product_id AS ProductId FROM mikro_product_map WHERE tenant_id = @T AND is_deleted = false;",
                new { T = _tenant.TenantId }, ct)).ConfigureAwait(false)).ToList();

    // ---------- Çalıştırma geçmişi ----------
    public Task InsertRunAsync(MikroSyncRun r, DateTime nowUtc, Guid? userId, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd("""

            INSERT INTO mikro_sync_runs (id, tenant_id, branch_id, kind, trigger_kind, status, started_at_utc, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES (@Id, @T, @B, @Kind, @Trigger, 'running', @Now, @Now, @U, @Now, @U, 0, false);
            """,
            new { r.Id, T = _tenant.TenantId, B = r.BranchId, r.Kind, Trigger = r.TriggerKind, Now = nowUtc, U = userId }, ct));

    /// <summary>
    /// Overwrites status, the counters and the errors of the row that InsertRunAsync created as
    /// 'running', matched by Id and tenant only. ErrorsJson is cast to jsonb, so it must be valid
    /// JSON text or the statement fails.
    /// </summary>
    public Task FinishRunAsync(MikroSyncRun r, DateTime nowUtc, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd("""

            UPDATE mikro_sync_runs SET status = @Status, finished_at_utc = @Now, added_count = @Added, updated_count = @Updated,
              skipped_count = @Skipped, error_count = @Errors, errors = @ErrorsJson::jsonb, updated_at_utc = @Now
            WHERE id = @Id AND tenant_id = @T;
            """,
            new { r.Id, T = _tenant.TenantId, r.Status, Now = nowUtc, Added = r.AddedCount, Updated = r.UpdatedCount, Skipped = r.SkippedCount, Errors = r.ErrorCount, r.ErrorsJson }, ct));

    public async Task<IReadOnlyList<MikroSyncRun>> ListRunsAsync(Guid branchId, int limit, CancellationToken ct = default, string? kind = null) =>
        (await _uow.Connection.QueryAsync<MikroSyncRun>(
            Cmd("""

                SELECT id AS Id, branch_id AS BranchId, kind AS Kind, trigger_kind AS TriggerKind, status AS Status, started_at_utc AS StartedAtUtc,
                  finished_at_utc AS FinishedAtUtc, added_count AS AddedCount, updated_count AS UpdatedCount, skipped_count AS SkippedCount,
                  error_count AS ErrorCount, errors::text AS ErrorsJson
                FROM mikro_sync_runs WHERE tenant_id = @T AND branch_id = @B AND is_deleted = false AND (@K::text IS NULL OR kind = @K)
                ORDER BY started_at_utc DESC LIMIT @L;
                """, new { T = _tenant.TenantId, B = branchId, L = limit, K = kind }, ct)).ConfigureAwait(false)).ToList();

    /// <summary>Süreci kesilmiş takılı 'running' çalıştırmaları 'failed' yap (lock takılı kalmasın).</summary>
    public Task FailStaleRunsAsync(DateTime olderThanUtc, DateTime nowUtc, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd("""

            UPDATE mikro_sync_runs SET status = 'failed', finished_at_utc = @Now, updated_at_utc = @Now,
              errors = '["Çalıştırma tamamlanmadan kesildi."]'::jsonb
            WHERE tenant_id = @T AND status = 'running' AND started_at_utc < @Old AND is_deleted = false;
            """, new { T = _tenant.TenantId, Old = olderThanUtc, Now = nowUtc }, ct));

    // ---------- Tenant-scoped Postgres advisory lock (çakışan çalıştırma yok) ----------
    public Task<bool> TryLockAsync(string name, CancellationToken ct = default) =>
        _uow.Connection.ExecuteScalarAsync<bool>(Cmd("SELECT pg_try_advisory_lock(@K);", new { K = LockKey(name) }, ct));

    /// <summary>
    /// Postgres advisory locks taken with pg_try_advisory_lock belong to the database session, not
    /// the transaction, so this must run on the same connection as TryLockAsync. The lock survives
    /// commit and rollback until this call or until the session ends. The boolean returned by
    /// pg_advisory_unlock is discarded.
    /// </summary>
    public Task UnlockAsync(string name, CancellationToken ct = default) =>
        _uow.Connection.ExecuteScalarAsync<bool>(Cmd("SELECT pg_advisory_unlock(@K);", new { K = LockKey(name) }, ct));

    /// <summary>
    /// The key is deterministic for a (name, tenant) pair: the first eight bytes of the SHA-256
    /// hash of "name:tenantId" are read as an Int64. The same name under two tenants hashes
    /// different strings, so tenants do not block each other.
    /// </summary>
    private long LockKey(string name) =>
        BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(name + ":" + _tenant.TenantId)), 0);

    // ---------- Satış aktarma kuyruğu ----------
    /// <summary>Ödenmiş/iade edilmiş, henüz kuyrukta olmayan satışları kuyruğa al (sınırlı, idempotent).</summary>
    public Task<int> EnqueueNewSalesAsync(Guid branchId, DateTime sinceUtc, DateTime nowUtc, int limit, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd("""

            INSERT INTO mikro_sales_exports (id, tenant_id, branch_id, kind, ref_id, sale_id, status, attempts, created_at_utc, updated_at_utc, row_version, is_deleted)
            SELECT gen_random_uuid(), @T, @B, 'sale', s.id, s.id, 'pending', 0, @Now, @Now, 0, false
            FROM sales s
            WHERE s.tenant_id = @T AND s.branch_id = @B AND s.is_deleted = false AND s.status IN ('Paid', 'Refunded')
              AND COALESCE(s.closed_at_utc, s.opened_at_utc) >= @Since
              AND NOT EXISTS (SELECT 1 FROM mikro_sales_exports e WHERE e.tenant_id = @T AND e.kind = 'sale' AND e.ref_id = s.id AND e.is_deleted = false)
            ORDER BY COALESCE(s.closed_at_utc, s.opened_at_utc)
            LIMIT @L
            ON CONFLICT DO NOTHING;
            """, new { T = _tenant.TenantId, B = branchId, Since = sinceUtc, Now = nowUtc, L = limit }, ct));

    /// <summary>İşlenmiş iadeleri kuyruğa al (sınırlı, idempotent).</summary>
    public Task<int> EnqueueNewRefundsAsync(Guid branchId, DateTime sinceUtc, DateTime nowUtc, int limit, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd("""

            INSERT INTO mikro_sales_exports (id, tenant_id, branch_id, kind, ref_id, sale_id, status, attempts, created_at_utc, updated_at_utc, row_version, is_deleted)
            SELECT gen_random_uuid(), @T, @B, 'refund', r.id, r.original_sale_id, 'pending', 0, @Now, @Now, 0, false
            FROM refunds r JOIN sales s ON s.id = r.original_sale_id
            WHERE r.tenant_id = @T AND s.branch_id = @B AND r.is_deleted = false AND r.issued_at_utc >= @Since
              AND NOT EXISTS (SELECT 1 FROM mikro_sales_exports e WHERE e.tenant_id = @T AND e.kind = 'refund' AND e.ref_id = r.id AND e.is_deleted = false)
            ORDER BY r.issued_at_utc
            LIMIT @L
            ON CONFLICT DO NOTHING;
            """, new { T = _tenant.TenantId, B = branchId, Since = sinceUtc, Now = nowUtc, L = limit }, ct));

    /// <summary>Cariye yazılan manuel tahsilatları kuyruğa al (idempotent).</summary>
    public Task<int> EnqueueNewPaymentsAsync(Guid branchId, DateTime sinceUtc, DateTime nowUtc, int limit, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd("""

            INSERT INTO mikro_sales_exports (id, tenant_id, branch_id, kind, ref_id, sale_id, status, attempts, created_at_utc, updated_at_utc, row_version, is_deleted)
            SELECT gen_random_uuid(), @T, @B, 'payment', cp.id, NULL, 'pending', 0, @Now, @Now, 0, false
            FROM customer_payments cp
            LEFT JOIN cash_sessions cs ON cs.id = cp.cash_session_id
            WHERE cp.tenant_id = @T AND cp.is_deleted = false AND cp.source = 'Manual' AND cp.paid_at_utc >= @Since
              AND (cs.id IS NULL OR cs.branch_id = @B)
              AND NOT EXISTS (SELECT 1 FROM mikro_sales_exports e WHERE e.tenant_id = @T AND e.kind = 'payment' AND e.ref_id = cp.id AND e.is_deleted = false)
            ORDER BY cp.paid_at_utc
            LIMIT @L
            ON CONFLICT DO NOTHING;
            """, new { T = _tenant.TenantId, B = branchId, Since = sinceUtc, Now = nowUtc, L = limit }, ct));

    /// <summary>Gönderimi sıradaki süresi gelmiş kayıtlar: bekleyen + (zamanı gelmiş) hatalılar. İadeler, satışı gönderilene kadar beklenir.</summary>
    public async Task<IReadOnlyList<MikroSalesExport>> ListDueExportsAsync(Guid branchId, DateTime nowUtc, int maxAttempts, int limit, CancellationToken ct = default) =>
        (await _uow.Connection.QueryAsync<MikroSalesExport>(
            Cmd($"""

                SELECT {ExportColumns} {ExportFrom}
                WHERE e.tenant_id = @T AND e.branch_id = @B AND e.is_deleted = false
                  AND (e.status = 'pending' OR (e.status = 'failed' AND e.attempts < @Max AND (e.next_attempt_at_utc IS NULL OR e.next_attempt_at_utc <= @Now)))
                  AND (e.kind <> 'refund' OR EXISTS (SELECT 1 FROM mikro_sales_exports o WHERE o.tenant_id = @T AND o.kind = 'sale'
                        AND o.ref_id = e.sale_id AND o.status = 'sent' AND o.is_deleted = false))
                ORDER BY CASE e.kind WHEN 'sale' THEN 0 WHEN 'payment' THEN 1 ELSE 2 END, e.created_at_utc LIMIT @L;
                """, new { T = _tenant.TenantId, B = branchId, Now = nowUtc, Max = maxAttempts, L = limit }, ct)).ConfigureAwait(false)).ToList();

    /// <summary>Orijinal satışı henüz gönderilmemiş bekleyen iadeleri işaretle.</summary>
    public Task<int> AnnotateHeldRefundsAsync(Guid branchId, DateTime nowUtc, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd("""

            UPDATE mikro_sales_exports e SET last_error = @Msg, updated_at_utc = @Now
            WHERE e.tenant_id = @T AND e.branch_id = @B AND e.kind = 'refund' AND e.status = 'pending' AND e.is_deleted = false
              AND e.last_error IS DISTINCT FROM @Msg
              AND NOT EXISTS (SELECT 1 FROM mikro_sales_exports o WHERE o.tenant_id = @T AND o.kind = 'sale'
                    AND o.ref_id = e.sale_id AND o.status = 'sent' AND o.is_deleted = false);
            """, new { T = _tenant.TenantId, B = branchId, Now = nowUtc, Msg = HeldRefundMessage }, ct));

    /// <summary>
    /// Written into last_error by AnnotateHeldRefundsAsync for pending refunds whose sale export is
    /// not yet 'sent'. ListDueExportsAsync skips those same refunds using the same EXISTS test.
    /// Because of the IS DISTINCT FROM check, rows already carrying this text are not rewritten, so
    /// their updated_at_utc stays put on repeated calls.
    /// </summary>
    public const string HeldRefundMessage = "Orijinal satış Mikro'ya henüz gönderilmedi; iade bekletiliyor.";

    // ---------- Kuyruk ekranı (read-only) ----------
    public async Task<IReadOnlyList<MikroSalesExport>> ListExportsAsync(Guid branchId, string? status, int limit, CancellationToken ct = default) =>
        (await _uow.Connection.QueryAsync<MikroSalesExport>(
            Cmd($"""

                SELECT {ExportColumns} {ExportFrom}
                WHERE e.tenant_id = @T AND e.branch_id = @B AND e.is_deleted = false AND (@S::text IS NULL OR e.status = @S)
                ORDER BY e.updated_at_utc DESC LIMIT @L;
                """, new { T = _tenant.TenantId, B = branchId, S = status, L = limit }, ct)).ConfigureAwait(false)).ToList();

    /// <summary>
    /// Looks up the row by id within the tenant only, with no branch filter. The joins in
    /// ExportFrom match on primary keys and are gated by kind, so at most one row comes back for
    /// QuerySingleOrDefaultAsync.
    /// </summary>
    public Task<MikroSalesExport?> GetExportAsync(Guid id, CancellationToken ct = default) =>
        _uow.Connection.QuerySingleOrDefaultAsync<MikroSalesExport>(
            Cmd($"SELECT {ExportColumns} {ExportFrom} WHERE e.tenant_id = @T AND e.id = @Id AND e.is_deleted = false;",
                new { T = _tenant.TenantId, Id = id }, ct));

    /// <summary>Satışın kuyruk kaydı (kind = 'sale'); yoksa null.</summary>
    public Task<MikroSalesExport?> GetSaleExportAsync(Guid saleId, CancellationToken ct = default) =>
        _uow.Connection.QuerySingleOrDefaultAsync<MikroSalesExport>(
            Cmd($"SELECT {ExportColumns} {ExportFrom} WHERE e.tenant_id = @T AND e.kind = 'sale' AND e.ref_id = @Id AND e.is_deleted = false;",
                new { T = _tenant.TenantId, Id = saleId }, ct));

    // ---------- Cari kartı ----------
    private const string CariInfoColumns = "customer_id AS CustomerId, cari_kod AS CariKod, state AS State, vergi_dairesi AS VergiDairesi";

    /// <summary>
    /// Dapper mapping target for mikro_cari_info, bound by the aliases in CariInfoColumns.
    /// </summary>
    public sealed class CariInfo
    {
        public Guid CustomerId { get; set; }
        public string CariKod { get; set; } = "";
        /// <summary>
        /// Initial value before mapping. A stored state replaces it.
        /// </summary>
        public string State { get; set; } = "allocated";
        /// <summary>
        /// Nullable: UpsertCariInfoAsync keeps the stored office when it is given null.
        /// </summary>
        public string? VergiDairesi { get; set; }
    }

    /// <summary>
    /// Returns null when the customer has no live row.
    /// </summary>
    public Task<CariInfo?> GetCariInfoAsync(Guid customerId, CancellationToken ct = default) =>
        _uow.Connection.QuerySingleOrDefaultAsync<CariInfo>(
            Cmd($"SELECT {CariInfoColumns} FROM mikro_cari_info WHERE tenant_id = @T AND customer_id = @C AND is_deleted = false;",
                new { T = _tenant.TenantId, C = customerId }, ct));

    /// <summary>
    /// Upserts on the live (tenant, customer) row. cari_kod and state are always overwritten, and
    /// vergi_dairesi only when a non-null value is passed. On conflict, updated_by and the
    /// created_* columns are left as they were.
    /// </summary>
    public Task UpsertCariInfoAsync(Guid customerId, string cariKod, string state, string? vergiDairesi, DateTime nowUtc, Guid? userId, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd("""

            INSERT INTO mikro_cari_info (id, tenant_id, customer_id, cari_kod, state, vergi_dairesi, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES (gen_random_uuid(), @T, @C, @K, @S, @V, @Now, @U, @Now, @U, 0, false)
            ON CONFLICT (tenant_id, customer_id) WHERE is_deleted = false
            DO UPDATE SET cari_kod = EXCLUDED.cari_kod, state = EXCLUDED.state,
              vergi_dairesi = COALESCE(EXCLUDED.vergi_dairesi, mikro_cari_info.vergi_dairesi), updated_at_utc = EXCLUDED.updated_at_utc;
            """, new { T = _tenant.TenantId, C = customerId, K = cariKod, S = state, V = vergiDairesi, Now = nowUtc, U = userId }, ct));

    /// <summary>Ayardaki cari sıra sayacını atomik artır ve yeni değeri döner (race-free).</summary>
    public Task<int> NextCariSiraAsync(Guid branchId, DateTime nowUtc, CancellationToken ct = default) =>
        _uow.Connection.ExecuteScalarAsync<int>(Cmd("""

            UPDATE mikro_settings SET cari_kod_sira = cari_kod_sira + 1, updated_at_utc = @Now
            WHERE tenant_id = @T AND branch_id = @B AND is_deleted = false RETURNING cari_kod_sira;
            """, new { T = _tenant.TenantId, B = branchId, Now = nowUtc }, ct));

    /// <summary>
    /// With expectedFrom set, the update applies only if the row's current status equals it, so the
    /// returned count acts as a compare-and-set. For example, moving to 'sending' with expectedFrom
    /// 'pending' returns 1 for the first caller and 0 for a second one. last_error and
    /// next_attempt_at_utc are always overwritten, so passing null clears them. The evrak, guid and
    /// request fields keep their stored values when given null. sent_at_utc is stamped only when
    /// the new status is 'sent'.
    /// </summary>
    public Task<int> SetExportStatusAsync(Guid id, string status, string? expectedFrom, int attemptsDelta, string? error,
        DateTime? nextAttemptUtc, string? evrakNo, string? guid, string? requestJson, DateTime nowUtc, Guid? userId, CancellationToken ct = default, string? evrakSeri = null) =>
        _uow.Connection.ExecuteAsync(Cmd("""

            UPDATE mikro_sales_exports SET status = @Status, attempts = attempts + @Delta, last_error = @Error,
              next_attempt_at_utc = @Next, mikro_evrak_no = COALESCE(@Evrak, mikro_evrak_no), mikro_guid = COALESCE(@Guid, mikro_guid), mikro_evrak_seri = COALESCE(@Seri, mikro_evrak_seri),
              request_json = COALESCE(@Req, request_json),
              sent_at_utc = CASE WHEN @Status = 'sent' THEN @Now ELSE sent_at_utc END,
              updated_at_utc = @Now, updated_by = @User
            WHERE id = @Id AND tenant_id = @T AND is_deleted = false AND (@From::text IS NULL OR status = @From);
            """,
            new { Id = id, T = _tenant.TenantId, Status = status, From = expectedFrom, Delta = attemptsDelta, Error = error,
                  Next = nextAttemptUtc, Evrak = evrakNo, Seri = evrakSeri, Guid = guid, Req = requestJson, Now = nowUtc, User = userId }, ct));

    /// <summary>
    /// Zeroes the retry counter without changing the status. With maxAttempts 5, a 'failed' row at
    /// attempts 5 is excluded from ListDueExportsAsync, but after this reset 0 &lt; 5 makes it due
    /// again at once, because next_attempt_at_utc is cleared too.
    /// </summary>
    public Task<int> ResetAttemptsAsync(Guid id, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd(
            "UPDATE mikro_sales_exports SET attempts = 0, next_attempt_at_utc = NULL WHERE id = @Id AND tenant_id = @T AND is_deleted = false;",
            new { Id = id, T = _tenant.TenantId }, ct));

    /// <summary>
    /// Rows left in 'sending' longer than the threshold, across all branches of the tenant, become
    /// 'unknown'. ListDueExportsAsync picks only 'pending' and 'failed' rows, so these are not
    /// resent automatically. The doubled quote is the SQL escape for an apostrophe.
    /// </summary>
    public Task<int> MarkStaleSendingUnknownAsync(DateTime olderThanUtc, DateTime nowUtc, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd("""

            UPDATE mikro_sales_exports SET status = 'unknown', last_error = 'Gönderim sırasında süreç kesildi; Mikro''da kontrol edin.', updated_at_utc = @Now
            WHERE tenant_id = @T AND status = 'sending' AND updated_at_utc < @Old AND is_deleted = false;
            """, new { T = _tenant.TenantId, Old = olderThanUtc, Now = nowUtc }, ct));

    /// <summary>
    /// Shared SELECT list that expects the e, s, r, cp and c aliases from ExportFrom. SaleNumber is
    /// chosen by kind: a sale's number, a refund's number, or for other kinds 'Tahsilat - '
    /// followed by the customer name, or an empty name when none is joined. GrandTotal takes the
    /// refund total first, then the sale total, then the payment amount. Only the table matching
    /// the kind is joined, so the first non-null value is that row's own amount.
    /// </summary>
    private const string ExportColumns = """
        e.id AS Id, e.branch_id AS BranchId, e.kind AS Kind, e.ref_id AS RefId, e.sale_id AS SaleId,
        CASE e.kind WHEN 'sale' THEN s.number WHEN 'refund' THEN r.number ELSE 'Tahsilat - ' || COALESCE(c.name, '') END AS SaleNumber,
        COALESCE(r.grand_total, s.grand_total, cp.amount) AS GrandTotal, e.status AS Status, e.attempts AS Attempts,
        e.next_attempt_at_utc AS NextAttemptAtUtc, e.last_error AS LastError, e.mikro_evrak_no AS MikroEvrakNo,
        e.mikro_evrak_seri AS MikroEvrakSeri, e.mikro_guid AS MikroGuid, e.sent_at_utc AS SentAtUtc, e.updated_at_utc AS UpdatedAtUtc,
        e.edoc_requested AS EdocRequested, e.edoc_kind AS EdocKind, e.edoc_state AS EdocState, e.edoc_no AS EdocNo,
        e.edoc_ettn AS EdocEttn, e.edoc_status_text AS EdocStatusText, e.edoc_error AS EdocError, e.edoc_checks AS EdocChecks,
        e.edoc_next_check_utc AS EdocNextCheckUtc
        """;
    /// <summary>
    /// Every join is gated by e.kind, so each export row picks up at most one source row. Sales are
    /// joined through sale_id, which the sale enqueue sets equal to ref_id. Refunds and payments
    /// are joined through ref_id, and customers only through a joined payment.
    /// </summary>
    private const string ExportFrom = """
        FROM mikro_sales_exports e
        LEFT JOIN sales s ON s.id = e.sale_id AND e.kind = 'sale'
        LEFT JOIN refunds r ON r.id = e.ref_id AND e.kind = 'refund'
        LEFT JOIN customer_payments cp ON cp.id = e.ref_id AND e.kind = 'payment'
        LEFT JOIN customers c ON c.id = cp.customer_id
        """;

    /// <summary>Belgeyi Mikro'ya (e-belge) göndersin diye işaretle. Aynı süreçte tekrar istenemez.</summary>
    public Task<int> RequestEdocAsync(Guid exportId, string? kind, DateTime nowUtc, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd("""

            UPDATE mikro_sales_exports SET edoc_requested = true, edoc_kind = COALESCE(@Kind, edoc_kind), edoc_state = 'istendi',
              edoc_error = NULL, edoc_checks = 0, edoc_next_check_utc = NULL, edoc_updated_at_utc = @Now, updated_at_utc = @Now
            WHERE id = @Id AND tenant_id = @T AND kind = 'sale' AND is_deleted = false
              AND (edoc_state IS NULL OR edoc_state IN ('gerekmiyor', 'hata'));
            """, new { Id = exportId, T = _tenant.TenantId, Kind = kind, Now = nowUtc }, ct));

    /// <summary>
    /// Always overwrites edoc_state and edoc_error, while kind, number, ETTN and status text keep
    /// their stored values when given null. checksDelta is added to the check counter, and the next
    /// check time is replaced. The listing queries select sent sales by edoc_state: null for
    /// evaluation, 'istendi' for sending, and 'gonderildi' for status checks once
    /// edoc_next_check_utc is due. RequestEdocAsync accepts a new request only from null,
    /// 'gerekmiyor' or 'hata'.
    /// </summary>
    public Task<int> SetEdocAsync(Guid exportId, string? state, string? kind, string? no, string? ettn, string? statusText,
        string? error, int checksDelta, DateTime? nextCheckUtc, DateTime nowUtc, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd("""

            UPDATE mikro_sales_exports SET edoc_state = @State, edoc_kind = COALESCE(@Kind, edoc_kind), edoc_no = COALESCE(@No, edoc_no),
              edoc_ettn = COALESCE(@Ettn, edoc_ettn), edoc_status_text = COALESCE(@Text, edoc_status_text), edoc_error = @Error,
              edoc_checks = edoc_checks + @Delta, edoc_next_check_utc = @Next, edoc_updated_at_utc = @Now, updated_at_utc = @Now
            WHERE id = @Id AND tenant_id = @T AND is_deleted = false;
            """,
            new { Id = exportId, T = _tenant.TenantId, State = state, Kind = kind, No = no, Ettn = ettn, Text = statusText,
                  Error = error, Delta = checksDelta, Next = nextCheckUtc, Now = nowUtc }, ct));

    /// <summary>e-belge tespiti bekleyen gönderilmiş satışlar (bir kez test edilir).</summary>
    public async Task<IReadOnlyList<MikroSalesExport>> ListEdocToEvaluateAsync(Guid branchId, DateTime sinceUtc, int limit, CancellationToken ct = default) =>
        (await _uow.Connection.QueryAsync<MikroSalesExport>(Cmd(
            $"SELECT {ExportColumns} {ExportFrom} WHERE e.tenant_id = @T AND e.branch_id = @B AND e.kind = 'sale' AND e.status = 'sent' AND e.is_deleted = false\n"
            + "  AND e.edoc_state IS NULL AND COALESCE(e.sent_at_utc, e.updated_at_utc) >= @Since\n"
            + "ORDER BY e.sent_at_utc LIMIT @L;",
            new { T = _tenant.TenantId, B = branchId, Since = sinceUtc, L = limit }, ct)).ConfigureAwait(false)).ToList();

    /// <summary>E-belgesi istenmiş, henüz Mikro'ya yazılmamış satışlar (sırada).</summary>
    public async Task<IReadOnlyList<MikroSalesExport>> ListEdocToSendAsync(Guid branchId, int limit, CancellationToken ct = default) =>
        (await _uow.Connection.QueryAsync<MikroSalesExport>(Cmd(
            $"SELECT {ExportColumns} {ExportFrom} WHERE e.tenant_id = @T AND e.branch_id = @B AND e.kind = 'sale' AND e.status = 'sent' AND e.is_deleted = false\n"
            + "  AND e.edoc_state = 'istendi' ORDER BY e.updated_at_utc LIMIT @L;",
            new { T = _tenant.TenantId, B = branchId, L = limit }, ct)).ConfigureAwait(false)).ToList();

    /// <summary>Yazmadan sonra durumu izlenecek belgeler (kontrol zamanı gelmiş olanlar).</summary>
    public async Task<IReadOnlyList<MikroSalesExport>> ListEdocToCheckAsync(Guid branchId, DateTime nowUtc, int limit, CancellationToken ct = default) =>
        (await _uow.Connection.QueryAsync<MikroSalesExport>(Cmd(
            $"SELECT {ExportColumns} {ExportFrom} WHERE e.tenant_id = @T AND e.branch_id = @B AND e.kind = 'sale' AND e.is_deleted = false\n"
            + "  AND e.edoc_state = 'gonderildi' AND (e.edoc_next_check_utc IS NULL OR e.edoc_next_check_utc <= @Now)\n"
            + "ORDER BY e.edoc_next_check_utc LIMIT @L;",
            new { T = _tenant.TenantId, B = branchId, Now = nowUtc, L = limit }, ct)).ConfigureAwait(false)).ToList();

    // ---------- E-belge mükellef önbelleği ----------
    /// <summary>VKN/TCKN için önbellek: (mükellef mi, son kontrol UTC) ya da kayıt yoksa null.</summary>
    public async Task<(bool IsMukellef, DateTime CheckedAtUtc)?> GetMukellefAsync(string vkn, CancellationToken ct = default)
    {
        // Reads all matching rows instead of using QuerySingleOrDefaultAsync, so a duplicate row
        // cannot throw. If several rows exist, whichever comes first is used, since the query sets
        // no order.
        var rows = (await _uow.Connection.QueryAsync<(bool IsMukellef, DateTime CheckedAtUtc)>(
            Cmd("SELECT is_mukellef AS IsMukellef, checked_at_utc AS CheckedAtUtc FROM mikro_emukellef_cache WHERE tenant_id = @T AND vkn_tckn = @V AND is_deleted = false;",
                new { T = _tenant.TenantId, V = vkn }, ct)).ConfigureAwait(false)).ToList();
        // The nullable tuple keeps "no cache entry" apart from a cached (false, default) result.
        return rows.Count == 0 ? null : rows[0];
    }

    /// <summary>
    /// Upserts on the live (tenant, vkn_tckn) row. A repeated check refreshes is_mukellef and
    /// checked_at_utc and leaves the created_* columns as they were.
    /// </summary>
    public Task SetMukellefAsync(string vkn, bool isMukellef, DateTime nowUtc, Guid? userId, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd("""

            INSERT INTO mikro_emukellef_cache (id, tenant_id, vkn_tckn, is_mukellef, checked_at_utc, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES (gen_random_uuid(), @T, @V, @M, @Now, @Now, @U, @Now, @U, 0, false)
            ON CONFLICT (tenant_id, vkn_tckn) WHERE is_deleted = false
            DO UPDATE SET is_mukellef = EXCLUDED.is_mukellef, checked_at_utc = EXCLUDED.checked_at_utc, updated_at_utc = EXCLUDED.updated_at_utc;
            """, new { T = _tenant.TenantId, V = vkn, M = isMukellef, Now = nowUtc, U = userId }, ct));
}
