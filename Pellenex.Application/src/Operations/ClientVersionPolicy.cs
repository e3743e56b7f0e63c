/*
 * Parses a client header of the form "app/version", builds per-app minimum versions from built-in
 * defaults plus configured overrides, and decides whether the client may proceed. Evaluate calls
 * TryParseHeader, looks the app up in a map such as the one EffectiveMinVersions returns, and
 * compares three-part Version values. A missing or malformed header is let through, and so is an
 * app with no usable minimum.
 */
namespace Pellenex.Application.Operations;

public static class ClientVersionPolicy
{
    public const string HeaderName = "X-Pellenex-Client";
    public static readonly IReadOnlyList<string> KnownApps = ["pos", "kds", "garson"];

    /// <summary>
    /// Keys compare case-insensitively, so a lookup for "POS" finds "pos".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultMinVersions =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["pos"] = "1.1.14",
            ["kds"] = "1.1.14",
            ["garson"] = "1.0.0"
        };

    public static bool TryParseHeader(string? value, out string app, out Version version)
    {
        app = string.Empty;
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        // A slash at -1 (none) or at 0 (empty app name, as in "/1.0") is rejected, and the second
        // test rejects "pos/" with nothing after the slash.
        var slash = value.IndexOf('/');
        if (slash <= 0 || slash == value.Length - 1)
        {
            return false;
        }
        // The app name is trimmed and lowercased, so "POS /1.2" yields app "pos" and version
        // 1.2.0.
        var name = value[..slash].Trim().ToLowerInvariant();
        if (name.Length == 0 || name.Any(char.IsWhiteSpace))
        {
            return false;
        }
        if (!TryParseVersion(value[(slash + 1)..], out version))
        {
            return false;
        }
        app = name;
        return true;
    }

    public static bool TryParseVersion(string text, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        var core = text.Trim();
        // Everything from the first '+' or '-' onward is dropped, so "1.1.14-beta+7" parses as
        // 1.1.14.
        var extra = core.IndexOfAny(['+', '-']);
        if (extra >= 0)
        {
            core = core[..extra];
        }
        var parts = core.Split('.');
        if (parts.Length is < 1 or > 3)
        {
            return false;
        }
        // Missing parts stay zero, so "2" becomes 2.0.0. The digit check rejects signs and spaces,
        // and a part too large for int fails TryParse.
        var numbers = new int[3];
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0 || !parts[i].All(char.IsAsciiDigit))
            {
                return false;
            }
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
            {
                return false;
            }
        }
        version = new Version(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    public static IReadOnlyDictionary<string, string> EffectiveMinVersions(
        IReadOnlyDictionary<string, string>? configured)
    {
        var effective = new Dictionary<string, string>(DefaultMinVersions, StringComparer.OrdinalIgnoreCase);
        if (configured is null)
        {
            return effective;
        }
        foreach (var (name, value) in configured)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }
            // A blank value removes that app's minimum, so Evaluate then passes it. An unparseable
            // value is skipped and the default stays. A valid value is stored in three-part form,
            // so "1.2" is kept as "1.2.0".
            if (string.IsNullOrWhiteSpace(value))
            {
                effective.Remove(name.Trim());
            }
            else if (TryParseVersion(value, out var parsed))
            {
                effective[name.Trim().ToLowerInvariant()] = parsed.ToString(3);
            }
        }
        return effective;
    }

    public static ClientCompatibilityDecision Evaluate(
        string? header,
        IReadOnlyDictionary<string, string> minVersions)
    {
        if (!TryParseHeader(header, out var app, out var current))
        {
            return ClientCompatibilityDecision.Pass;
        }
        if (!minVersions.TryGetValue(app, out var raw) || !TryParseVersion(raw, out var minimum))
        {
            return new ClientCompatibilityDecision(true, app, current.ToString(3), null);
        }
        // Example: header "kds/1.1.13" against minimum "1.1.14" gives 1.1.13 < 1.1.14, so the
        // decision is not allowed and carries both version strings.
        return current >= minimum
            ? new ClientCompatibilityDecision(true, app, current.ToString(3), minimum.ToString(3))
            : new ClientCompatibilityDecision(false, app, current.ToString(3), minimum.ToString(3));
    }
}
