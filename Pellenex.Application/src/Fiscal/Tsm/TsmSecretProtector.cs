using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

namespace Pellenex.Application.Fiscal.Tsm;

/// <summary>TSM parolasını ASP.NET Data Protection ile korur ("dp1:" önekli); çözülemeyen değer "" döner.</summary>
public sealed class TsmSecretProtector(IDataProtectionProvider provider) : ITsmSecretProtector
{
    private const string Prefix = "dp1:";
    private readonly IDataProtector _p = provider.CreateProtector("Pellenex.Application.Fiscal.Tsm.Secrets.v1");

    public string Protect(string plain) => string.IsNullOrEmpty(plain) ? "" : Prefix + _p.Protect(plain);

    public string Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, StringComparison.Ordinal)) return "";
        try { return _p.Unprotect(stored[Prefix.Length..]); }
        catch (CryptographicException) { return ""; }
    }
}
