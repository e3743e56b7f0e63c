/*
 * Revokes a QR menu token that belongs to the session's branch, inside a ReadCommitted unit of
 * work. A token that is missing or belongs to another branch is rolled back and reported as
 * not_found. A token that is already revoked is left unchanged, yet the call still commits and
 * returns success, so repeating it gives the same result. Exceptions roll the work back and are
 * rethrown.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

public sealed class RevokeQrMenuTokenService
{
    private readonly IUnitOfWork _uow;
    private readonly IQrMenuTokenRepository _tokens;
    private readonly IPosSession _session;
    private readonly IClock _clock;

    public RevokeQrMenuTokenService(
        IUnitOfWork uow,
        IQrMenuTokenRepository tokens,
        IPosSession session,
        IClock clock)
    {
        _uow = uow;
        _tokens = tokens;
        _session = session;
        _clock = clock;
    }

    public async Task<Result> ExecuteAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var entity = await _tokens.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (entity is null || entity.BranchId != _session.BranchId)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure(new Error("not_found", "QR menü bağlantısı bulunamadı."));
            }

            if (!entity.IsRevoked)
            {
                // The branch id, the session user and the IClock time are passed along with the
                // id.
                await _tokens.RevokeAsync(id, _session.BranchId, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false);
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success();
        }
        catch
        {
            // CancellationToken.None lets the rollback complete even when ct caused the failure.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
