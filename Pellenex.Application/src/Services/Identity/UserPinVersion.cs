using System.Security.Cryptography;
using System.Text;

namespace Pellenex.Application.Services.Identity;

/// <summary>Oturum/hatırlama doğrulamasının aygıta sızdırmadan kullandığı PIN parmak izi.</summary>
public static class UserPinVersion
{
    /// <summary>PIN yoksa null döner.</summary>
    public static string? Of(string? pinHash) =>
        string.IsNullOrEmpty(pinHash)
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pinHash)), 0, 8).ToLowerInvariant();
}
