/*
 * Renames an income/expense type and sets its active flag, after checking that no other type of
 * the same Kind already uses the name. The name is validated and trimmed before the transaction
 * starts. Inside the transaction the type is loaded, the full list is scanned for a duplicate, and
 * the update is committed. Expected failures go through FailAsync, which rolls back before
 * returning. Any exception, including one from the commit, is logged and turned into a generic
 * error after a rollback.
 */
using System.Data;
using System.Globalization;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Finance;

/// <summary>
/// Mevcut bir gelir/gider türünün adını ve aktiflik durumunu günceller.
/// </summary>
public sealed class UpdateIncomeExpenseTypeService(
    IUnitOfWork uow,
    IIncomeExpenseTypeRepository types,
    IPosSession session,
    ILogger<UpdateIncomeExpenseTypeService> logger)
{
    private static readonly CultureInfo Tr = new("tr-TR");
    private readonly IUnitOfWork _uow = uow;
    private readonly IIncomeExpenseTypeRepository _types = types;
    private readonly IPosSession _session = session;
    private readonly ILogger<UpdateIncomeExpenseTypeService> _logger = logger;

    public async Task<Result<bool>> ExecuteAsync(Guid id, string name, bool isActive, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Result.Failure<bool>(Error.Validation("Tür adı zorunlu"));
        }

        var trimmed = name.Trim();
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var type = await _types.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (type is null)
            {
                return await FailAsync<bool>(Error.NotFound("Gelir/gider türü"), ct);
            }

            var all = await _types.ListAsync(ct).ConfigureAwait(false);
            // The comparison ignores case under Turkish rules, so "kira" and "KİRA" clash. The row
            // being edited is skipped, so saving under its current name is allowed.
            if (all.Any(x => x.Id != id && x.Kind == type.Kind && string.Compare(x.Name, trimmed, Tr, CompareOptions.IgnoreCase) == 0))
            {
                return await FailAsync<bool>(Error.Validation("Bu tür aynı gelir/gider grubunda zaten var"), ct);
            }

            type.Name = trimmed;
            type.IsActive = isActive;
            type.UpdatedBy = _session.UserId ?? Guid.Empty;

            await _types.UpdateAsync(type, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Gelir/gider türü güncellendi: {Id}", id);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            // A cancellation thrown inside the try is also caught here and reported as the generic
            // error. CancellationToken.None lets the rollback still run in that case.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Gelir/gider türü güncellenemedi: {Id}", id);
            return Result.Failure<bool>(Error.UnexpectedGeneric());
        }
    }

    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }
}
