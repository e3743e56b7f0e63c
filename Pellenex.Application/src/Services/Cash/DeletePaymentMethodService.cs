/*
 * Soft-deletes a payment method inside a unit-of-work transaction, after confirming that the
 * method exists and that no payments reference it. Refusals roll back through FailAsync and return
 * NotFound or Validation errors. Exceptions are logged, rolled back and mapped to a generic
 * unexpected error.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Cash;

/// <summary>Ödeme tipi siler (yumuşak). Bu tiple alınmış ödemesi olan silinemez.</summary>
public sealed class DeletePaymentMethodService
{
    private readonly IUnitOfWork _uow;
    private readonly IPaymentMethodRepository _methods;
    private readonly ILogger<DeletePaymentMethodService> _logger;

    public DeletePaymentMethodService(IUnitOfWork uow, IPaymentMethodRepository methods,
        ILogger<DeletePaymentMethodService> logger)
    {
        _uow = uow;
        _methods = methods;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var method = await _methods.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (method is null)
                return await FailAsync<bool>(Error.NotFound("Ödeme tipi"), ct);

            // The usage count is read in the same transaction as the delete, and any count above
            // zero blocks deletion.
            var used = await _methods.CountPaymentsByMethodAsync(id, ct).ConfigureAwait(false);
            if (used > 0)
                return await FailAsync<bool>(
                    Error.Validation("Bu tiple alınmış ödemeler var"), ct);

            // The name written to the log comes from the row loaded before this delete.
            await _methods.SoftDeleteAsync(id, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Ödeme tipi silindi: {Name} ({Id})", method.Name, id);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ödeme tipi silinirken hata: {Id}", id);
            // CancellationToken.None keeps the rollback running even when ct was the cancelled
            // token.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Rolls back the transaction begun in ExecuteAsync before returning the given error.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }
}
