/*
 * Lists income and expense entries filtered by an optional date range, kind and type, and returns
 * the rows together with income and expense totals. The range is checked first. The repository
 * query then runs inside a ReadCommitted transaction, its rows are mapped to list items, and the
 * totals are read from the rows. Nothing is written, so the transaction is rolled back on success
 * as well as on failure.
 */
namespace Pellenex.Application.Services.Finance;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Finance;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

using Microsoft.Extensions.Logging;

/// <summary>
/// Gelir/gider kaydı listesindeki tek bir satır; toplamlarla birlikte
/// <see cref="IncomeExpenseEntriesResult"/> içinde döner.
/// </summary>
public sealed record IncomeExpenseEntryListItem(
    Guid Id,
    Guid BranchId,
    Guid TypeId,
    string TypeName,
    IncomeExpenseKind Kind,
    decimal Amount,
    DateOnly EntryDate,
    string? Note);

public sealed record IncomeExpenseEntriesResult(
    IReadOnlyList<IncomeExpenseEntryListItem> Items,
    decimal TotalIncome,
    decimal TotalExpense);

public sealed class ListIncomeExpenseEntriesService
{
    private readonly IUnitOfWork _uow;
    private readonly IIncomeExpenseEntryRepository _entries;
    private readonly ILogger? _logger;

    public ListIncomeExpenseEntriesService(
        IUnitOfWork uow,
        IIncomeExpenseEntryRepository entries,
        ILogger<ListIncomeExpenseEntriesService>? logger = null)
    {
        _logger = logger;
        _uow = uow;
        _entries = entries;
    }

    public async Task<Result<IncomeExpenseEntriesResult>> ExecuteAsync(
        DateOnly? from,
        DateOnly? to,
        IncomeExpenseKind? kind,
        Guid? typeId,
        CancellationToken ct = default)
    {
        // The check runs only when both ends are given, so a range with only one end passes
        // through. A from of day 10 with a to of day 5 fails before any transaction opens.
        if (from is { } f && to is { } t && f > t)
        {
            return Result.Failure<IncomeExpenseEntriesResult>(Error.Validation(
                "Başlangıç tarihi bitiş tarihinden sonra olamaz"));
        }

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            var rows = await _entries
                .ListAsync(from, to, kind, typeId, ct)
                .ConfigureAwait(false);

            var items = rows
                .Select(x => new IncomeExpenseEntryListItem(
                    x.Id,
                    x.BranchId,
                    x.TypeId,
                    x.TypeName,
                    x.Kind,
                    x.Amount,
                    x.EntryDate,
                    x.Note))
                .ToList();

            // The totals are read from the first row, not summed here, so each returned row
            // carries them as columns; with no rows both totals are 0.
            var totalIncome = rows.Count == 0 ? 0m : rows[0].TotalIncome;
            var totalExpense = rows.Count == 0 ? 0m : rows[0].TotalExpense;

            var result = new IncomeExpenseEntriesResult(items, totalIncome, totalExpense);

            // Rollback, not commit, ends this read-only transaction once the result is built.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);

            return Result.Success(result);
        }
        catch (Exception ex)
        {
            // The logger is optional, so logging is skipped when none was injected.
            _logger?.LogError(ex, "ListIncomeExpenseEntriesService beklenmeyen hata.");
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<IncomeExpenseEntriesResult>(Error.UnexpectedGeneric());
        }
    }
}
