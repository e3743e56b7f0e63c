/*
 * Updates a supplier's name, phone, tax number and active flag inside a ReadCommitted transaction,
 * after checking that the supplier exists. The balance is never passed to the repository, and
 * blank optional fields are stored as null.
 */
using System;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Parties;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Purchasing;

/// <summary>
/// Tedarikçi cari bilgilerini günceller. Finansal bakiye burada DEĞİŞTİRİLMEZ.
/// </summary>
public sealed class UpdateSupplierService
{
    private readonly IUnitOfWork _uow;
    private readonly ISupplierRepository _suppliers;
    private readonly ILogger<UpdateSupplierService> _logger;

    public UpdateSupplierService(IUnitOfWork uow, ISupplierRepository suppliers, ILogger<UpdateSupplierService> logger)
    {
        _uow = uow;
        _suppliers = suppliers;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(
        Guid id,
        string name,
        string? phone,
        string? taxNo,
        bool isActive,
        CancellationToken ct = default)
    {
        // This check runs before the transaction, so a blank or whitespace name never opens one.
        if (string.IsNullOrWhiteSpace(name))
        {
            return Result.Failure<bool>(Error.Validation("Tedarikçi adı zorunlu"));
        }

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var existing = await _suppliers.GetByIdAsync(id, ct).ConfigureAwait(false);
            // A missing supplier yields NotFound through FailAsync, so the profile update is
            // called only for an existing row.
            if (existing == null)
            {
                return await FailAsync<bool>(Error.NotFound("Tedarikçi"), ct);
            }

            // The name is trimmed, and Normalize turns " 555 " into "555" and "   " into null.
            await _suppliers.UpdateProfileAsync(
                id, name.Trim(), Normalize(phone), Normalize(taxNo), isActive, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Tedarikçi güncellendi: {Id}", id);

            return Result.Success(true);
        }
        catch (Exception ex)
        {
            // Cancellation and every other exception land here. The rollback uses
            // CancellationToken.None so it still runs after the caller has cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Tedarikçi güncellenirken hata: {Id}", id);
            return Result.Failure<bool>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Rolls back with the caller's token before returning the expected failure.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);

        return Result.Failure<T>(error);
    }

    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
