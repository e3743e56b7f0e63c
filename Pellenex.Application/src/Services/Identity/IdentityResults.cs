using Pellenex.Domain.Common;

namespace Pellenex.Application.Services.Identity;

/// <summary>
/// Doğrulanmış personel kimliği — kim ne rolle içeri girdi.
/// </summary>
/// <param name="CanEnterStock">Kullanıcının stok giriş yetkisi.</param>
/// <param name="PinVersion">Kullanıcının PIN hash'inden türetilen sürüm bilgisi.</param>
public sealed record AuthenticatedUser(
    Guid Id,
    string DisplayName,
    UserRole Role,
    bool CanEnterStock = false,
    string? PinVersion = null);

/// <summary>
/// "Beni hatırla" girişinin sonucu: doğrulanan kullanıcı ve yeni anahtar.
/// </summary>
public sealed record RememberLoginResult(AuthenticatedUser User, string NewToken);
