namespace Pellenex.Integrations.Mikro.Settings;

/// <summary>
/// Mikro DB şifresi ve API şifresi/token'ı ayar tablosuna düz metin yazılmaz.
/// Uygulaması başka bir katmanda (ör. <c>IDataProtector</c> ile) sağlanır.
/// </summary>
public interface ISecretProtector
{
    string Protect(string plain);
    /// <summary>
    /// Reads back a value written by Protect. The settings table holds only that output.
    /// </summary>
    string Unprotect(string stored);
}
