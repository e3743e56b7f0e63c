/*
 * Builds HS256-signed JWTs from a claims dictionary and JwtOptions. Issue and IssueUserFromDevice
 * share UserClaims and add terminal, rotation or device claims. IssueDevice builds a device-only
 * set marked token_use=device, with the device id as sub. All three go through Create, which sets
 * issuer, audience, issue and not-before time, and expiry from the configured minutes.
 * JwtSigningKeyPostConfigure rejects a signing key shorter than 32 UTF-8 bytes when the options
 * are built.
 */
using System.Text;
using Pellenex.Application.Services.Identity;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Pellenex.Api.Auth;

/// <summary>"Jwt" bölümü: HS256 imza anahtarı (UTF-8, en az 32 bayt), yayıncı, hedef kitle ve token süreleri.</summary>
public sealed class JwtOptions
{
    public string SigningKey { get; set; } = string.Empty;
    public string Issuer { get; set; } = "Pellenex";
    public string Audience { get; set; } = "Pellenex";
    /// <summary>
    /// Lifetimes in minutes: user access tokens use the first, device tokens the second.
    /// </summary>
    public int AccessTokenMinutes { get; set; } = 480;
    public int DeviceTokenMinutes { get; set; } = 60;
}

/// <summary>Bağlanan Jwt değerlerini denetler: kısa ya da boş imza anahtarıyla token verilmez.</summary>
public sealed class JwtSigningKeyPostConfigure : IPostConfigureOptions<JwtOptions>
{
    public void PostConfigure(string? name, JwtOptions options)
    {
        // A null key counts as zero bytes. Bytes are counted, not characters, so 16 two-byte
        // characters such as "ğ" reach exactly 32 and pass.
        if (Encoding.UTF8.GetByteCount(options.SigningKey ?? string.Empty) < 32)
            throw new InvalidOperationException("Jwt:SigningKey en az 32 bayt olmalı.");
    }
}

/// <summary>Verilen token ve bitiş zamanı.</summary>
public sealed record IssuedToken(string Token, DateTime ExpiresAtUtc);

/// <summary>
/// Kullanıcı ve cihaz JWT'lerini verir. Talepler: sub, name, role, tenant_id, branch_id, terminal_id,
/// device_id, pin_v, token_use ("device"); iat her token'da bulunur.
/// </summary>
public sealed class JwtTokenIssuer(IOptions<JwtOptions> options)
{
    private static readonly JsonWebTokenHandler Handler = new();

    public IssuedToken Issue(AuthenticatedUser user, Guid tenantId, Guid branchId, Guid? terminalId, bool rotated)
    {
        var claims = UserClaims(user, tenantId, branchId);
        // HttpContextPosSession reads this claim back as TerminalId; without a terminal the claim
        // is omitted and TerminalId is null.
        if (terminalId is { } terminal) claims["terminal_id"] = terminal.ToString();
        // The claim is present only when true; it is never written as "false".
        if (rotated) claims["rotated"] = "true";
        return Create(claims, options.Value.AccessTokenMinutes);
    }

    public IssuedToken IssueUserFromDevice(AuthenticatedUser user, Guid tenantId, Guid branchId, Guid deviceId)
    {
        var claims = UserClaims(user, tenantId, branchId);
        // The token_use claim is absent here, so SessionClaims.UserId still treats sub as a user
        // even though device_id is present.
        claims["device_id"] = deviceId.ToString();
        return Create(claims, options.Value.AccessTokenMinutes);
    }

    /// <summary>
    /// A device token has no name, role or pin_v claim. SessionClaims.UserId ignores its sub
    /// because token_use is "device".
    /// </summary>
    public IssuedToken IssueDevice(Guid deviceId, Guid tenantId, Guid branchId) => Create(new Dictionary<string, object>
    {
        ["sub"] = deviceId.ToString(),
        ["token_use"] = "device",
        ["device_id"] = deviceId.ToString(),
        ["tenant_id"] = tenantId.ToString(),
        ["branch_id"] = branchId.ToString()
    }, options.Value.DeviceTokenMinutes);

    private static Dictionary<string, object> UserClaims(AuthenticatedUser user, Guid tenantId, Guid branchId)
    {
        var claims = new Dictionary<string, object>
        {
            ["sub"] = user.Id.ToString(),
            ["name"] = user.DisplayName,
            ["role"] = user.Role.ToString(),
            ["tenant_id"] = tenantId.ToString(),
            ["branch_id"] = branchId.ToString()
        };
        // pin_v is added only when the user has a PIN version.
        if (user.PinVersion is { } pinVersion) claims["pin_v"] = pinVersion;
        return claims;
    }

    private IssuedToken Create(Dictionary<string, object> claims, int minutes)
    {
        var jwt = options.Value;
        var now = DateTime.UtcNow;
        // Math.Max keeps a zero or negative setting from producing an already-expired token; for
        // example, 0 becomes one minute.
        var expires = now.AddMinutes(Math.Max(1, minutes));
        var token = Handler.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = jwt.Issuer,
            Audience = jwt.Audience,
            Claims = claims,
            IssuedAt = now,
            NotBefore = now,
            Expires = expires,
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt.SigningKey)), SecurityAlgorithms.HmacSha256)
        });
        // The returned expiry is the same value written as exp, so callers can report it without
        // decoding the token.
        return new IssuedToken(token, expires);
    }
}
