using System.Collections.Generic;

namespace Pellenex.Integrations.Mikro.Settings
{
    /// <summary>
    /// Mikro entegrasyon ayarları.
    /// </summary>
    public sealed record MikroSettingsDto(
        bool Enabled,
        string BaseUrl,
        string ApiKey,
        string FirmaKodu,
        int CalismaYili,
        string KullaniciKodu,
        string Sifre,
        int TimeoutSn,
        int DepoNo,
        int FiyatListeNo,
        bool FiyatKdvDahil,
        Dictionary<string, decimal> VergiEslesme,
        System.Guid? PellenexPriceListId,
        bool MiktarEsitle,
        int CekmeAraligiDk,
        string StokSql,
        string MiktarSql,
        bool SatisGonder,
        System.DateTime? SatisBaslangicUtc,
        string PerakendeCariKodu,
        string EvrakSeri,
        Dictionary<string, int> EvrakKodlari,
        string SifreBicimi = "tarihli_md5",
        bool CariCek = false,
        string? CariSql = null,
        bool CariGonder = false,
        string CariKodOnek = "120.B.",
        int CariKodHane = 5,
        int? CariKodSira = null,
        bool CariBakiyeGoster = false,
        string? CariBakiyeSql = null,
        bool TahsilatGonder = false,
        Dictionary<string, string>? KasaKodlari = null,
        bool IadeGonder = false,
        // eFatura/e-Arşiv
        bool EbelgeMikro = false,
        Dictionary<string, string>? EbelgeAlanlari = null,
        System.DateTime? EbelgeBaslangicUtc = null);
}
