/*
 * Loads and saves one branch's Mikro connection settings, and encrypts the stored secrets.
 * GetAsync and SaveAsync each open a ReadCommitted unit of work, read the branch's row through
 * MikroStore and roll back in a finally block. SaveAsync commits only after validation passes and
 * the merged settings are upserted. Validate returns the first failing message, in the order its
 * checks run. Outgoing DTOs show secrets as Mask, and incoming Mask or empty values keep the
 * stored secret. DataProtectionSecretProtector prefixes every ciphertext it produces, and it turns
 * any value it cannot read into an empty string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Integrations.Mikro.Persistence;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.AspNetCore.DataProtection;

namespace Pellenex.Integrations.Mikro.Settings;

/// <summary>Mikro bağlantı ayarlarını okuyup kaydeden sayfa arkası hizmeti.</summary>
public sealed class MikroSettingsService
{
    /// <summary>Sırlar (API anahtarı, şifre) arayüzde gerçek değerleriyle değil bu maskeyle gösterilir.</summary>
    public const string Mask = "***";

    /// <summary>
    /// _session supplies the branch whose row is read and written, and the user id stamped on each
    /// save.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly MikroStore _store;
    private readonly ISecretProtector _protector;
    private readonly IClock _clock;
    private readonly IPosSession _session;

    /// <summary>Bağımlılıkları alır.</summary>
    public MikroSettingsService(
        IUnitOfWork uow, MikroStore store, ISecretProtector protector, IClock clock, IPosSession session)
    {
        _uow = uow;
        _store = store;
        _protector = protector;
        _clock = clock;
        _session = session;
    }

    /// <summary>Ayarlardan görünüm nesnesi üretir; sırlar maskelenir, hangisinin girilmiş olduğu bildirilir.</summary>
    public static MikroSettingsDto ToDto(MikroSettings s) => new(
        s.Enabled, s.BaseUrl,
        s.ApiKey.Length > 0 ? Mask : "", s.FirmaKodu, s.CalismaYili, s.KullaniciKodu,
        s.Sifre.Length > 0 ? Mask : "",
        s.TimeoutSn, s.DepoNo, s.FiyatListeNo, s.FiyatKdvDahil, new Dictionary<string, decimal>(s.VergiEslesme),
        s.PellenexPriceListId, s.MiktarEsitle, s.CekmeAraligiDk, s.StokSql, s.MiktarSql,
        s.SatisGonder, s.SatisBaslangicUtc, s.PerakendeCariKodu, s.EvrakSeri,
        new Dictionary<string, int>(s.EvrakKodlari), s.SifreBicimi,
        s.CariCek, s.CariSql, s.CariGonder, s.CariKodOnek, s.CariKodHane, s.CariKodSira,
        s.CariBakiyeGoster, s.CariBakiyeSql,
        s.TahsilatGonder, new Dictionary<string, string>(s.KasaKodlari),
        s.IadeGonder,
        s.EbelgeMikro, new Dictionary<string, string>(s.EbelgeAlanlari), s.EbelgeBaslangicUtc);

    /// <summary>Geçerli şubenin ayarlarını getirir (yoksa boş).</summary>
    public async Task<Result<MikroSettingsDto>> GetAsync(CancellationToken ct = default)
    {
        // This transaction is never committed, because the finally block rolls it back.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // If the branch has no row, a new MikroSettings holding only BranchId is mapped, so
            // the caller gets defaults rather than a failure.
            var s = await _store.GetSettingsAsync(_session.BranchId, _protector, ct).ConfigureAwait(false) ?? new MikroSettings { BranchId = _session.BranchId };
            return Result.Success(ToDto(s));
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>Ayarları doğrular, sırları korur/şifreler ve kaydeder.</summary>
    public async Task<Result<MikroSettingsDto>> SaveAsync(MikroSettingsDto dto, CancellationToken ct = default)
    {
        // Validation runs before the transaction opens, so invalid input returns Unprocessable
        // without touching the store.
        var doğrulama = Validate(dto);
        if (doğrulama is not null)
        {
            return Result.Failure<MikroSettingsDto>(Error.Unprocessable(doğrulama));
        }

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The stored row is the base for the merge. Values the DTO leaves alone keep their
            // stored content: secrets sent as Mask, a null CariKodSira and an existing e-belge
            // start.
            var mevcut = await _store.GetSettingsAsync(_session.BranchId, _protector, ct).ConfigureAwait(false);
            var s = mevcut ?? new MikroSettings { BranchId = _session.BranchId };

            s.Enabled = dto.Enabled;
            s.BaseUrl = dto.BaseUrl.Trim();
            s.FirmaKodu = dto.FirmaKodu.Trim();
            s.CalismaYili = dto.CalismaYili;
            s.KullaniciKodu = dto.KullaniciKodu.Trim();
            s.TimeoutSn = dto.TimeoutSn;
            s.DepoNo = dto.DepoNo;
            s.FiyatListeNo = dto.FiyatListeNo;
            s.FiyatKdvDahil = dto.FiyatKdvDahil;
            // Keys are trimmed, so if two keys differ only in surrounding whitespace, ToDictionary
            // throws ArgumentException.
            s.VergiEslesme = new Dictionary<string, decimal>(
                dto.VergiEslesme.ToDictionary(k => k.Key.Trim(), k => k.Value));
            s.PellenexPriceListId = dto.PellenexPriceListId;
            s.MiktarEsitle = dto.MiktarEsitle;
            s.CekmeAraligiDk = dto.CekmeAraligiDk;
            // Blank SQL text is stored as null rather than as an empty string.
            s.StokSql = string.IsNullOrWhiteSpace(dto.StokSql) ? null : dto.StokSql.Trim();
            s.MiktarSql = string.IsNullOrWhiteSpace(dto.MiktarSql) ? null : dto.MiktarSql.Trim();
            s.SatisGonder = dto.SatisGonder;
            // SpecifyKind relabels the value without shifting it, so 10:00 with Local kind is
            // stored as 10:00 UTC.
            s.SatisBaslangicUtc = dto.SatisBaslangicUtc is { } sat
                ? DateTime.SpecifyKind(sat, DateTimeKind.Utc)
                : null;
            // Returns and collections are read from the DTO here, because s still holds their old
            // values at this point. If any of the three sends is on and no start was given, the
            // start becomes the current clock time.
            if ((s.SatisGonder || dto.IadeGonder || dto.TahsilatGonder) && s.SatisBaslangicUtc is null)
            {
                s.SatisBaslangicUtc = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
            }
            s.PerakendeCariKodu = dto.PerakendeCariKodu.Trim();
            s.EvrakSeri = dto.EvrakSeri.Trim();
            s.EvrakKodlari = new Dictionary<string, int>(dto.EvrakKodlari);
            s.SifreBicimi = dto.SifreBicimi;
            s.CariCek = dto.CariCek;
            s.CariSql = string.IsNullOrWhiteSpace(dto.CariSql) ? null : dto.CariSql.Trim();
            s.CariGonder = dto.CariGonder;
            s.CariKodOnek = dto.CariKodOnek.Trim();
            s.CariKodHane = dto.CariKodHane;
            // A null CariKodSira leaves the stored counter unchanged; only an explicit value
            // overwrites it.
            if (dto.CariKodSira is { } sira)
            {
                s.CariKodSira = sira;
            }
            s.CariBakiyeGoster = dto.CariBakiyeGoster;
            s.CariBakiyeSql = string.IsNullOrWhiteSpace(dto.CariBakiyeSql) ? null : dto.CariBakiyeSql.Trim();
            s.TahsilatGonder = dto.TahsilatGonder;
            // A null map becomes empty, entries with blank values are dropped, and keys and values
            // are trimmed.
            s.KasaKodlari = (dto.KasaKodlari ?? new Dictionary<string, string>()).Where(k => !string.IsNullOrWhiteSpace(k.Value))
                .ToDictionary(k => k.Key.Trim(), k => k.Value.Trim());
            s.IadeGonder = dto.IadeGonder;
            s.EbelgeMikro = dto.EbelgeMikro;
            // The e-belge start is set only when none is stored. The DTO's EbelgeBaslangicUtc is
            // never copied, so once set, the value survives disabling and re-enabling.
            if (s.EbelgeMikro && s.EbelgeBaslangicUtc is null)
            {
                s.EbelgeBaslangicUtc = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
            }
            s.EbelgeAlanlari = (dto.EbelgeAlanlari ?? new Dictionary<string, string>()).Where(k => !string.IsNullOrWhiteSpace(k.Value))
                .ToDictionary(k => k.Key.Trim(), k => k.Value.Trim());

            // Sır kuralı: maske ya da boş = değişmedi; açık jeton = yenisiyle değiştir.
            if (!string.IsNullOrEmpty(dto.ApiKey) && dto.ApiKey != Mask)
            {
                // The API key is trimmed, but Sifre below is stored exactly as typed, whitespace
                // included.
                s.ApiKey = dto.ApiKey.Trim();
            }

            if (!string.IsNullOrEmpty(dto.Sifre) && dto.Sifre != Mask)
            {
                s.Sifre = dto.Sifre;
            }

            // The store receives the plain settings and both protected secrets. Protect maps an
            // empty secret to "".
            await _store.UpsertSettingsAsync(
                s, _protector.Protect(s.ApiKey), _protector.Protect(s.Sifre), _session.UserId,
                DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc), ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // ToDto masks the secrets again, so plaintext from the request is not echoed back.
            return Result.Success(ToDto(s));
        }
        finally
        {
            // The rollback runs on every path, including after a commit and after an exception.
            // CancellationToken.None keeps a cancelled request token from being passed to it.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns null when every check passes; otherwise it returns the message of the first failing
    /// check.
    /// </summary>
    private static string? Validate(MikroSettingsDto d)
    {
        if (d.TimeoutSn is < 1 or > 600)
        {
            return "Zaman aşımı 1-600 sn arasında olmalı.";
        }

        // 10080 minutes is seven days; per the message, 0 means pulls happen only by hand.
        if (d.CekmeAraligiDk is < 0 or > 10080)
        {
            return "Çekme aralığı 0 (yalnız elle) ile 10080 dk arasında olmalı.";
        }

        if (d.DepoNo < 0 || d.FiyatListeNo < 0)
        {
            return "Depo ve fiyat liste numarası negatif olamaz.";
        }

        if (d.CalismaYili is < 0 or > 2200)
        {
            return "Çalışma yılı geçersiz.";
        }

        // Adres dolu ise http(s) mutlak URL olmalı.
        if (!string.IsNullOrWhiteSpace(d.BaseUrl) &&
            (!Uri.TryCreate(d.BaseUrl.Trim(), UriKind.Absolute, out var uri) ||
             (uri.Scheme != "http" && uri.Scheme != "https")))
        {
            return "Mikro adresi http://sunucu:8094 biçiminde olmalı.";
        }

        // Etkin + eksik alan → açık hata.
        if (d.Enabled && (string.IsNullOrWhiteSpace(d.BaseUrl) || string.IsNullOrWhiteSpace(d.FirmaKodu) ||
                          string.IsNullOrWhiteSpace(d.KullaniciKodu) || d.CalismaYili <= 0))
        {
            // A disabled configuration may be saved with these fields empty; they are required
            // only when Enabled is set.
            return "Etkinleştirmek için adres, firma kodu, kullanıcı kodu ve çalışma yılı zorunlu.";
        }

        if ((d.SatisGonder || d.IadeGonder) && string.IsNullOrWhiteSpace(d.PerakendeCariKodu))
        {
            return "Satış/iade göndermek için varsayılan perakende cari kodu zorunlu.";
        }

        // With returns on, sales must be on as well, and the check at 203 then also requires the
        // retail customer code.
        if (d.IadeGonder && !d.SatisGonder)
        {
            return "İade göndermek için satış gönderimi de açık olmalı (iade, orijinal satışa bağlıdır).";
        }

        // Rates are fractions: 0.20 passes, while 20 fails.
        if (d.VergiEslesme.Any(kv => kv.Value is < 0 or > 1m))
        {
            return "Vergi oranları 0 ile 1 arasında olmalı (ör. 0.20).";
        }

        // Only keys that appear in MikroEvrakKodlari.Defaults are accepted; the numeric values are
        // not checked.
        if (d.EvrakKodlari.Keys.Any(k => !MikroEvrakKodlari.Defaults.ContainsKey(k)))
        {
            return "Bilinmeyen evrak kodu anahtarı.";
        }

        if (!Api.MikroSifreBicimi.Gecerli(d.SifreBicimi))
        {
            return "Şifre biçimi tarihli_md5, md5 ya da duz olmalı.";
        }

        if (d.CariKodHane is < 1 or > 12)
        {
            return "Cari kod hane sayısı 1-12 arasında olmalı.";
        }

        if (d.CariKodSira is { } iniş && iniş < 0)
        {
            return "Cari kod sırası negatif olamaz.";
        }

        if (d.CariGonder && string.IsNullOrWhiteSpace(d.CariKodOnek))
        {
            return "Yeni cari göndermek için cari kod öneki zorunlu.";
        }

        if (d.TahsilatGonder)
        {
            // All returns true on an empty map, so an empty KasaKodlari is rejected just like a
            // null one.
            if (d.KasaKodlari is null || d.KasaKodlari.Values.All(string.IsNullOrWhiteSpace))
            {
                return "Tahsilat göndermek için en az bir ödeme yöntemine kasa kodu girin.";
            }
        }

        // Keys are compared exactly and untrimmed, so "cash" or " Cash" fails here even though
        // SaveAsync would trim the key.
        if (d.KasaKodlari is not null && d.KasaKodlari.Keys.Any(k => k is not ("Cash" or "Card")))
        {
            return "Kasa kodu anahtarları Cash ya da Card olmalı.";
        }

        // Mikro üzerinden e-belge, satışların Mikro'ya gönderilmesini gerektirir.
        if (d.EbelgeMikro && !d.SatisGonder)
        {
            return "Mikro üzerinden e-belge için satış gönderimi açık olmalı.";
        }

        return null;
    }
}

/// <summary>ASP.NET Data Protection ile koruyan uygulama düzeyi sır şifreleyicisi.</summary>
public sealed class DataProtectionSecretProtector : ISecretProtector
{
    /// <summary>
    /// The prefix marks values written by this protector; Unprotect returns "" for any stored value
    /// that lacks it.
    /// </summary>
    private const string Prefix = "dp1:";
    /// <summary>
    /// The protector comes from a fixed purpose string, so data protected under any other purpose
    /// fails to unprotect here.
    /// </summary>
    private readonly IDataProtector _p;

    /// <summary>Bağımlılığı alır.</summary>
    public DataProtectionSecretProtector(IDataProtectionProvider provider)
        => _p = provider.CreateProtector("Pellenex.Integrations.Mikro.Secrets.v1");

    /// <inheritdoc />
    public string Protect(string plain)
        => string.IsNullOrEmpty(plain) ? "" : Prefix + _p.Protect(plain);

    /// <inheritdoc />
    public string Unprotect(string stored)
    {
        // Empty or unprefixed input yields "" before any decryption is tried.
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return "";
        }

        try
        {
            // The prefix is sliced off first, so only the Data Protection payload is decrypted;
            // "dp1:XYZ" is decrypted as "XYZ".
            return _p.Unprotect(stored[Prefix.Length..]);
        }
        catch (CryptographicException)
        {
            // Anahtar halkası kayıp/anahtar farklı: sır kullanılamaz sayılır.
            return "";
        }
    }
}
