/*
 * Holds one branch's Mikro integration settings and turns them into a MikroConnection for API
 * calls. HasConnection is the check that the address, firm code, user code and working year are
 * all filled in before a connection is made. MikroEvrakKodlari supplies document codes: it uses
 * the branch's own EvrakKodlari entry when one exists and a built-in default otherwise.
 */
using Pellenex.Integrations.Mikro.Api;

namespace Pellenex.Integrations.Mikro.Settings;

/// <summary>Bir şubenin Mikro ayarları (şube başına tek kayıt); sırlar çözülmüş hâldedir.</summary>
public sealed class MikroSettings
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public bool Enabled { get; set; }
    public string BaseUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string FirmaKodu { get; set; } = "";
    public int CalismaYili { get; set; }
    public string KullaniciKodu { get; set; } = "";
    public string Sifre { get; set; } = "";
    /// <summary>
    /// Defaults to 30 and is passed to ToConnection as its last argument.
    /// </summary>
    public int TimeoutSn { get; set; } = 30;
    public int DepoNo { get; set; }
    public int FiyatListeNo { get; set; }
    public bool FiyatKdvDahil { get; set; }
    public Dictionary<string, decimal> VergiEslesme { get; set; } = new();
    public Guid? PellenexPriceListId { get; set; }
    public bool MiktarEsitle { get; set; }
    public int CekmeAraligiDk { get; set; }
    public string? StokSql { get; set; }
    public string? MiktarSql { get; set; }
    public bool SatisGonder { get; set; }
    public DateTime? SatisBaslangicUtc { get; set; }
    public string PerakendeCariKodu { get; set; } = "";
    public string EvrakSeri { get; set; } = "";
    /// <summary>
    /// May hold only some of the keys: MikroEvrakKodlari.Get looks up each key here first and falls
    /// back to Defaults for any key that is missing.
    /// </summary>
    public Dictionary<string, int> EvrakKodlari { get; set; } = new();
    /// <summary>
    /// Defaults to TarihliMd5 and is passed into the connection by ToConnection.
    /// </summary>
    public string SifreBicimi { get; set; } = MikroSifreBicimi.TarihliMd5;
    public bool CariCek { get; set; }
    public string? CariSql { get; set; }
    public bool CariGonder { get; set; }
    public string CariKodOnek { get; set; } = "120.B.";
    public int CariKodHane { get; set; } = 5;
    public int CariKodSira { get; set; }
    public bool CariBakiyeGoster { get; set; }
    public string? CariBakiyeSql { get; set; }
    public bool TahsilatGonder { get; set; }
    public Dictionary<string, string> KasaKodlari { get; set; } = new();
    public bool IadeGonder { get; set; }
    public bool EbelgeMikro { get; set; }
    public Dictionary<string, string> EbelgeAlanlari { get; set; } = new();
    public DateTime? EbelgeBaslangicUtc { get; set; }

    /// <summary>Adres, firma kodu, kullanıcı kodu ve çalışma yılı girilmişse bağlanılabilir.</summary>
    public bool HasConnection => BaseUrl.Length > 0 && FirmaKodu.Length > 0 && KullaniciKodu.Length > 0 && CalismaYili > 0;

    /// <summary>
    /// Copies the fields into the connection in positional order without checking HasConnection, so
    /// blank values are passed on unchanged.
    /// </summary>
    public MikroConnection ToConnection() =>
        new(BaseUrl, ApiKey, FirmaKodu, CalismaYili, KullaniciKodu, Sifre, SifreBicimi, TimeoutSn);
}

/// <summary>Mikro evrak tip/cins kodları; ayarda verilmeyen anahtar varsayılanı alır.</summary>
public static class MikroEvrakKodlari
{
    /// <summary>
    /// Defaults is the full set of keys that Get can resolve, so a new key has to be added here
    /// before any caller asks for it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> Defaults = new Dictionary<string, int>
    {
        ["cha_evrak_tip"] = 63, ["cha_tip"] = 0, ["cha_cinsi"] = 7, ["cha_normal_iade"] = 0, ["iade_normal_iade"] = 1,
        ["sth_evraktip"] = 4, ["sth_tip"] = 1, ["sth_cins"] = 1,
        ["tahsilat_evrak_tip"] = 1, ["tahsilat_tip"] = 1, ["tahsilat_cinsi"] = 0, ["tahsilat_cari_cins"] = 0,
        ["tahsilat_kasa_hizmet"] = 4, ["tahsilat_normal_iade"] = 0,
    };

    /// <summary>
    /// A null dictionary or a missing key falls back to Defaults[key], and a key absent from
    /// Defaults throws KeyNotFoundException. For example, with codes {"sth_tip": 2}, Get(codes,
    /// "sth_tip") returns 2 and Get(codes, "sth_cins") returns 1.
    /// </summary>
    public static int Get(IReadOnlyDictionary<string, int>? codes, string key) =>
        codes is not null && codes.TryGetValue(key, out var v) ? v : Defaults[key];
}
