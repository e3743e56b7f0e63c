/*
 * Declares per-branch storage for QR menu appearance and its logo. It is keyed by branch id and is
 * separate from the generic repository.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن ظاهر اختصاصی منوی QR به‌ازای هر شعبه.</summary>
public interface IQrMenuThemeRepository
{
    /// <summary>
    /// The result is nullable, so a branch may have no theme record.
    /// </summary>
    Task<QrMenuTheme?> GetByBranchAsync(Guid branchId, CancellationToken ct = default);
    Task<QrMenuTheme> UpsertAsync(QrMenuTheme theme, CancellationToken ct = default);
    Task<bool> DeleteAsync(Guid branchId, CancellationToken ct = default);
    /// <summary>
    /// Logo changes have their own methods, taking raw bytes, a content type and an optional acting
    /// user id.
    /// </summary>
    Task<bool> SetLogoAsync(Guid branchId, byte[] data, string contentType, Guid? userId, CancellationToken ct = default);
    Task<bool> ClearLogoAsync(Guid branchId, Guid? userId, CancellationToken ct = default);
    Task<QrMenuLogo?> GetLogoAsync(Guid branchId, CancellationToken ct = default);
}
