/*
 * Records one manual income or expense entry against an existing, active type inside a
 * ReadCommitted unit of work. The amount is checked before any transaction opens. The type is then
 * loaded and checked, and its Kind is copied onto a new entry stamped with the session's branch
 * and user. The entry is inserted and committed, and each failure path rolls the unit of work back
 * and returns a failed Result instead of throwing.
 */
namespace Pellenex.Application.Services.Finance;

using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Finance;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

using Microsoft.Extensions.Logging;

/// <summary>
/// Manuel gelir/gider kaydını tek bir işlem içinde ekler. Tutar sıfırdan
/// büyük olmalı; bulunamayan ya da pasif türe kayıt engellenir.
/// </summary>
public sealed class CreateIncomeExpenseEntryService
{
    private readonly IUnitOfWork _uow;
    private readonly IIncomeExpenseTypeRepository _types;
    private readonly IIncomeExpenseEntryRepository _entries;
    private readonly IPosSession _session;
    private readonly ILogger<CreateIncomeExpenseEntryService> _logger;

    public CreateIncomeExpenseEntryService(
        IUnitOfWork uow,
        IIncomeExpenseTypeRepository types,
        IIncomeExpenseEntryRepository entries,
        IPosSession session,
        ILogger<CreateIncomeExpenseEntryService> logger)
    {
        _uow = uow;
        _types = types;
        _entries = entries;
        _session = session;
        _logger = logger;
    }

    public async Task<Result<Guid>> ExecuteAsync(Guid typeId, decimal amount, DateOnly entryDate, string? note, CancellationToken ct = default)
    {
        // Zero and negative amounts fail here without touching the database: 0 is rejected and
        // 0.01 passes.
        if (amount <= 0)
        {
            return Result.Failure<Guid>(Error.Validation("Tutar sıfırdan büyük olmalı"));
        }

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            var type = await _types.GetByIdAsync(typeId, ct).ConfigureAwait(false);
            if (type is null)
            {
                // Expected rejections go through FailAsync, so the open transaction is rolled back
                // before the failed Result is returned.
                return await FailAsync<Guid>(Error.NotFound("Gelir/gider türü"), ct);
            }

            if (!type.IsActive)
            {
                return await FailAsync<Guid>(Error.Validation("Pasif türle kayıt oluşturulamaz"), ct);
            }

            // Kind comes from the type, not from the caller, so an entry always sits on the same
            // income or expense side as its type. A blank or whitespace note is stored as null and
            // any other note is trimmed, so " rent " becomes "rent".
            var entry = new IncomeExpenseEntry
            {
                Id = Guid.NewGuid(),
                BranchId = _session.BranchId,
                TypeId = type.Id,
                Kind = type.Kind,
                Amount = amount,
                EntryDate = entryDate,
                Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
                CreatedBy = _session.UserId ?? Guid.Empty,
            };

            await _entries.InsertAsync(entry, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Gelir/gider kaydı oluşturuldu: {Id} ({Kind})", entry.Id, entry.Kind);

            return Result.Success(entry.Id);
        }
        catch (Exception exception)
        {
            // CancellationToken.None keeps the rollback from being skipped when the exception
            // itself came from a cancelled token.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(exception, "Gelir/gider kaydı oluşturulamadı: {TypeId}", typeId);
            return Result.Failure<Guid>(Error.UnexpectedGeneric());
        }
    }

    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);

        return Result.Failure<T>(error);
    }
}
