using Pellenex.Application.Abstractions;
using Pellenex.Domain.Common;
using Pellenex.Shared.Errors;

namespace Pellenex.Application.Services.Identity;

/// <summary>
/// Kullanıcı hesaplarının Admin rolünü yalnız Admin'in yönetebilmesini zorunlu kılar.
/// Kural servis katmanındadır — UI buna güvenmez.
/// </summary>
public static class AdminAccessRules
{
    public const string ForbiddenMessage = "Admin hesabını yalnız Admin yönetebilir.";

    /// <summary>
    /// Çağıranın Admin hedeflenen ya da atanmak istenen hesaba dokunmaya yetkisi
    /// var mı? Yetkisizse durum bildiren hata döner; yetkiliyse <c>null</c>.
    /// <paramref name="targetRole"/> değiştirilecek/silinecek mevcut rol,
    /// <paramref name="newRole"/> ise (varsa) atanacak rol.
    /// </summary>
    public static Error? Check(ICurrentUser caller, UserRole? targetRole, UserRole? newRole = null)
    {
        // Either role counts: touching an existing Admin account or assigning the Admin role both
        // need an Admin caller. With both roles null, the check always passes.
        var touchesAdmin = targetRole == UserRole.Admin || newRole == UserRole.Admin;
        if (touchesAdmin && caller.Role != UserRole.Admin)
        {
            return Error.Forbidden(ForbiddenMessage);
        }

        // A null return means allowed; callers act only on a non-null Error.
        return null;
    }
}
