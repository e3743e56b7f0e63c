using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Adisyonun şubesi oturum şubesiyle uyuşmazsa validasyon hatası döndürür.
/// </summary>
internal static class SaleBranchGuard
{
    public const string Message = "Adisyon bu şubeye ait değil.";

    /// <summary>
    /// Null means the sale belongs to the session branch. Any other branch gives a validation
    /// error.
    /// </summary>
    public static Error? Check(Sale sale, Guid sessionBranchId)
        => sale.BranchId == sessionBranchId ? null : Error.Validation(Message);
}
