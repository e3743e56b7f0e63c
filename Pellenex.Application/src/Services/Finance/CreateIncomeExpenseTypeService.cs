/*
 * Creates a new, active income or expense type inside a ReadCommitted unit of work and rejects a
 * name that already exists under the same Kind. The name is trimmed and then compared in memory,
 * case-insensitively and with Turkish culture, against every stored type; a match rolls back and
 * returns the duplicate message. If a parallel insert slips past that check, the database's
 * unique-violation error becomes the same validation failure, so callers see one outcome for both
 * paths.
 */
namespace Pellenex.Application.Services.Finance;

using System;
using System.Data;
using System.Globalization;
using System.Linq;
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
/// Yeni gelir/gider türünü tek bir işlem içinde oluşturur. Aynı gruptaki
/// ad tekrarı (büyük/küçük harf duyarsız) engellenir; veritabanının
/// tekillik ihlali de aynı doğrulama hatasına çevrilir.
/// </summary>
public sealed class CreateIncomeExpenseTypeService
{
    private static readonly CultureInfo Tr = new("tr-TR");

    private const string DuplicateMessage = "Bu tür aynı gelir/gider grubunda zaten var";

    private readonly IUnitOfWork _uow;
    private readonly IIncomeExpenseTypeRepository _types;
    private readonly IPosSession _session;
    private readonly ILogger<CreateIncomeExpenseTypeService> _logger;

    public CreateIncomeExpenseTypeService(
        IUnitOfWork uow,
        IIncomeExpenseTypeRepository types,
        IPosSession session,
        ILogger<CreateIncomeExpenseTypeService> logger)
    {
        _uow = uow;
        _types = types;
        _session = session;
        _logger = logger;
    }

    public async Task<Result<IncomeExpenseType>> ExecuteAsync(string name, IncomeExpenseKind kind, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Result.Failure<IncomeExpenseType>(Error.Validation("Tür adı zorunlu"));
        }

        var trimmed = name.Trim();

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            var all = await _types.ListAsync(ct).ConfigureAwait(false);
            // The same name is allowed under a different Kind; creation is blocked only when both
            // Kind and name match.
            if (all.Any(x => x.Kind == kind && string.Compare(x.Name, trimmed, Tr, CompareOptions.IgnoreCase) == 0))
            {
                return await FailAsync<IncomeExpenseType>(Error.Validation(DuplicateMessage), ct);
            }

            var type = new IncomeExpenseType
            {
                Id = Guid.NewGuid(),
                Name = trimmed,
                Kind = kind,
                IsActive = true,
                CreatedBy = _session.UserId ?? Guid.Empty,
            };

            await _types.InsertAsync(type, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Gelir/gider türü oluşturuldu: {Name} ({Kind})", type.Name, type.Kind);

            return Result.Success(type);
        }
        catch (System.Data.Common.DbException ex) when (ex.SqlState == "23505")
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            return Result.Failure<IncomeExpenseType>(Error.Validation(DuplicateMessage));
        }
        catch (Exception exception)
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // The untrimmed input is logged, so any leading or trailing spaces show up in the
            // message.
            _logger.LogError(exception, "Gelir/gider türü oluşturulamadı: {Name}", name);
            return Result.Failure<IncomeExpenseType>(Error.UnexpectedGeneric());
        }
    }

    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);

        return Result.Failure<T>(error);
    }
}
