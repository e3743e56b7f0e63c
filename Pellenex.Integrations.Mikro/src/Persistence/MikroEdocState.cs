/*
 * Exact lowercase strings written to the e-document state column; code reading stored states must
 * compare against these same values.
 */
namespace Pellenex.Integrations.Mikro.Persistence;

/// <summary><c>MikroExports.EdocState</c> değerleri.</summary>
public static class MikroEdocState
{
    public const string Gerekmiyor = "gerekmiyor";
    public const string Istendi      = "istendi";
    public const string Gonderildi   = "gonderildi";
    public const string Tamamlandi   = "tamamlandi";
    public const string Hata         = "hata";
}
