/*
 * Validates and trims the input for a new table and refuses a code that is already used, ignoring
 * case under Turkish rules. Otherwise it inserts an active table for the session's branch inside a
 * read-committed unit of work. Every path that opens the transaction ends it with a commit or a
 * rollback before returning a Result that carries the new table's Id or an error.
 */
using System.Data;
using System.Globalization;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Tables;

public sealed class CreateTableService
{
    /// <summary>
    /// Turkish culture makes the case-insensitive code check pair i with İ and ı with I, unlike an
    /// invariant comparison.
    /// </summary>
    private static readonly CultureInfo _tr = new("tr-TR");

    private readonly ILogger<CreateTableService> _logger;
    private readonly ITableRepository _tables;
    private readonly IUnitOfWork _uow;
    private readonly Pellenex.Application.Abstractions.IPosSession _session;

    public CreateTableService(IUnitOfWork uow, ITableRepository tables, ILogger<CreateTableService> logger, Pellenex.Application.Abstractions.IPosSession session)
    {
        _session = session;
        _uow = uow;
        _tables = tables;
        _logger = logger;
    }

    public async Task<Result<Guid>> ExecuteAsync(string code, string name, string? section, int capacity, CancellationToken ct = default)
    {
        // Blank code or name fails before any transaction is opened, so nothing has to be rolled
        // back here.
        if (string.IsNullOrWhiteSpace(code)) return Result.Failure<Guid>(Error.Validation("Masa kodu zorunlu"));
        if (string.IsNullOrWhiteSpace(name)) return Result.Failure<Guid>(Error.Validation("Masa adı zorunlu"));
        var co = code.Trim();
        var nm = name.Trim();
        // A blank section is stored as null rather than an empty string; a negative capacity is
        // clamped to 0, so -3 becomes 0.
        var sec = string.IsNullOrWhiteSpace(section) ? null : section.Trim();
        var cap = capacity < 0 ? 0 : capacity;
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The duplicate check loads the repository's whole list and compares each code in
            // memory against the trimmed code.
            if ((await _tables.ListAsync(ct).ConfigureAwait(false)).Any(t => string.Compare(t.Code, co, _tr, CompareOptions.IgnoreCase) == 0))
            {
                // The transaction is already open, so the early return must roll it back.
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(Error.Validation("Bu masa kodu zaten kayıtlı"));
            }

            // Id is read after InsertAsync for logging and the result.
            var table = new Pellenex.Domain.Kitchen.Table { Code = co, Name = nm, Section = sec, Capacity = cap, IsActive = true, BranchId = _session.BranchId };
            await _tables.InsertAsync(table, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Yeni masa eklendi: {Code} ({Id})", co, table.Id);
            return Result.Success(table.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Masa eklenirken hata: {Code}", code);
            // CancellationToken.None lets the rollback run even when the failure came from the
            // caller's token being cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<Guid>(Error.UnexpectedGeneric());
        }
    }
}
