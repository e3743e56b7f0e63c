namespace Pellenex.Application.Services.Identity;

using Pellenex.Shared.Errors;

/// <summary>Kullanıcı PIN'i politikası. PIN belirleyen servisler (ör. <c>ResetUserPinService</c>)
/// aynı kuralı kullanır.</summary>
public static class UserPinRules
{
    public const int MinLength = 4;

    public const int MaxLength = 8;

    public static readonly string FormatMessage = $"PIN {MinLength}-{MaxLength} haneli ve yalnız rakamlardan oluşmalı";
    public const string RequiredMessage = "PIN zorunlu";

    /// <summary>Geçerliyse hata yoktur ve <paramref name="normalized"/> hashlenmeye hazırdır (kırpılmış).</summary>
    public static Error? Validate(string? pin, out string normalized)
    {
        // Null counts as empty. Only surrounding whitespace is trimmed, so inner spaces fail the
        // digit check.
        normalized = pin?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
        {
            return Error.Validation(RequiredMessage);
        }

        // IsAsciiDigit rejects non-ASCII digits, which char.IsDigit would accept. "1234" passes,
        // while "123" and "12a4" fail.
        if (normalized.Length is < MinLength or > MaxLength || !normalized.All(char.IsAsciiDigit))
        {
            return Error.Validation(FormatMessage);
        }

        return null;
    }
}
