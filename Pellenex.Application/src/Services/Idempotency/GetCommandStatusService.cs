using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Domain.Common;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Idempotency;

/// <summary>
/// Answers "did my command achieve its effect?" after a disconnect, from the command's processing
/// marker — never by re-executing the command.
///
/// The result store row is the sole arbiter of "has this command run": <c>Applied</c> means the server
/// persisted its effect (with the same commit), so the client must not resend with the same request id;
/// <c>NotFound</c> means no committed result is provable, so the caller can safely retry with the SAME
/// id (the row is committed only with the effect, and a concurrent commit is rejected as a duplicate).
/// </summary>
/// <remarks>
/// The result row's business owner carries the command's row-level scope: a Cashier may only see
/// outcomes of commands they attributed to themselves; a Manager sees all.
/// </remarks>
public sealed class GetCommandStatusService
{
    private readonly IUnitOfWork _uow;
    private readonly IIdempotencyStore _idempotency;
    private readonly ICurrentUser _currentUser;

    public GetCommandStatusService(IUnitOfWork uow, IIdempotencyStore idempotency, ICurrentUser currentUser)
    {
        _uow = uow;
        _idempotency = idempotency;
        _currentUser = currentUser;
    }

    public async Task<Result<CommandStatusResult>> ExecuteAsync(Guid requestId, CancellationToken ct = default)
    {
        // An empty id is rejected before any transaction is opened.
        if (requestId == Guid.Empty)
        {
            return Result.Failure<CommandStatusResult>(Error.Validation("İşlem kimliği boş olamaz."));
        }

        // Read-only lookup: the finally block always rolls back, so this query never commits
        // anything.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var record = await _idempotency.TryGetByRequestIdAsync(requestId, ct).ConfigureAwait(false);
            // Only cashiers are scoped; every other role sees any actor's record.
            var scoped = _currentUser.Role is UserRole.Cashier;
            // Another actor's command gets the same NotFound answer as a missing row, so a cashier
            // cannot tell the two apart. A cashier with no UserId is not filtered.
            if (record is null || (scoped && _currentUser.UserId is not null
                                          && record.ActorUserId != _currentUser.UserId))
            {
                return Result.Success(new CommandStatusResult(requestId, "NotFound", null, null, null,
                    "Sunucu bu kimlikle kalıcı bir sonuç bulamadı; aynı kimlikle güvenle tekrar gönderebilirsiniz."));
            }

            return Result.Success(new CommandStatusResult(requestId, "Applied", record.Operation,
                record.ResultId, record.CompletedAtUtc,
                "İşlem sunucu tarafından kalıcılaştırıldı; aynı kimlikle yeniden gönderim yapılmaz."));
        }
        finally
        {
            // Rollback runs on every path, including the early returns.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
