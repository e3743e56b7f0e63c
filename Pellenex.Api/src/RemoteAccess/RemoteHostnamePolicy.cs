using System.Text.RegularExpressions;

namespace Pellenex.Api.RemoteAccess;

/// <summary>Uzak erişim hostname politikası: <c>garson-&lt;10 karakter base32&gt;.raltetra.com.tr</c>, toplam en fazla 40 karakter.</summary>
public static partial class RemoteHostnamePolicy
{
    [GeneratedRegex(@"^garson-[a-z2-7]{10}\.raltetra\.com\.tr$", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    /// <summary>
    /// Null or empty input and anything longer than 40 characters are rejected before the pattern
    /// runs.
    /// </summary>
    public static bool IsValid(string hostname) =>
        !string.IsNullOrEmpty(hostname) && hostname.Length <= 40 && Pattern().IsMatch(hostname);
}
