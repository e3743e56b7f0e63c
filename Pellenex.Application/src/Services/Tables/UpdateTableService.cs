/*
 * Updates one table's code, name, section, capacity and active flag. Input is checked and
 * normalized before the transaction opens. Inside the transaction the table is loaded, its code is
 * checked against every other table, and the fields are then written and committed. The not-found
 * and duplicate-code paths roll back themselves before returning a failure, and any exception
 * rolls back and returns a generic error.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Tables;

public sealed class UpdateTableService
{
    /// <summary>
    /// Turkish culture is used for the code comparison, so Turkish casing rules apply, for example
    /// dotted and dotless i.
    /// </summary>
    private static readonly CultureInfo _tr = new("tr-TR");

    private readonly IUnitOfWork _uow;
    private readonly ITableRepository _tables;
    private readonly ILogger<UpdateTableService> _logger;

    public UpdateTableService(
        IUnitOfWork uow,
        ITableRepository tables,
        ILogger<UpdateTableService> logger)
    {
        _uow = uow;
        _tables = tables;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(Guid id, string code, string name, string? section, int capacity, bool isActive, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(code))
            return Result.Failure<bool>(Error.Validation("Masa kodu zorunlu"));
        if (string.IsNullOrWhiteSpace(name))
            return Result.Failure<bool>(Error.Validation("Masa adı zorunlu"));

        var co = code.Trim();
        var nm = name.Trim();
        // A null or whitespace-only section is stored as null; otherwise it is trimmed.
        var sec = string.IsNullOrWhiteSpace(section) ? null : section.Trim();
        // A negative capacity is stored as 0, e.g. -3 becomes 0.
        var cap = capacity < 0 ? 0 : capacity;

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var table = await _tables.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (table is null)
            {
                // The transaction is already open, so it must be rolled back before this early
                // return.
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.NotFound("Masa bulunamadı"));
            }

            // Aynı kodlu başka bir masa var mı? (case-insensitive)
            var others = await _tables.ListAsync(ct).ConfigureAwait(false);
            // The table being edited is excluded, so keeping its own code is not a duplicate; the
            // trimmed new code is compared with stored codes as they are.
            var dup = others.Any(t => t.Id != id
                && string.Compare(t.Code, co, _tr, CompareOptions.IgnoreCase) == 0);
            if (dup)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.Validation("Bu masa kodu zaten kayıtlı"));
            }

            table.Code = co;
            table.Name = nm;
            table.Section = sec;
            table.Capacity = cap;
            table.IsActive = isActive;
            await _tables.UpdateAsync(table, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Masa güncellendi: {Code} ({Id})", co, id);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Masa güncellenirken hata: {Id}", id);
            // CancellationToken.None lets the rollback run even if ct was the cause of the
            // failure.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.UnexpectedGeneric());
        }
    }
}
