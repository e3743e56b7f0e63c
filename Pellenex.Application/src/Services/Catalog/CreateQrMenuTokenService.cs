/*
 * Creates a QR menu link for the session's branch, optionally tied to a table. The label and the
 * active user are checked before any transaction opens. Inside a ReadCommitted unit of work it
 * confirms the table belongs to the session's branch, then stores only the hash of a newly
 * generated token. The plain token is returned in the result and is not set on the entity. Any
 * exception rolls the work back and is rethrown.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

/// <summary>QR masa menüsü linki oluşturur (düz token ilk ve tek yanıtta).</summary>
public sealed class CreateQrMenuTokenService
{
    private readonly IUnitOfWork _uow;
    private readonly IQrMenuTokenRepository _tokens;
    private readonly ITableRepository _tables;
    private readonly IPosSession _session;
    private readonly IClock _clock;

    public CreateQrMenuTokenService(
        IUnitOfWork uow,
        IQrMenuTokenRepository tokens,
        ITableRepository tables,
        IPosSession session,
        IClock clock)
    {
        _uow = uow;
        _tokens = tokens;
        _tables = tables;
        _session = session;
        _clock = clock;
    }

    public async Task<Result<CreatedQrMenuToken>> ExecuteAsync(string? label, Guid? tableId, CancellationToken ct = default)
    {
        // A null or blank label becomes "QR menü"; otherwise it is trimmed, so "  Bar  " is stored
        // as "Bar" and the 80-character limit applies after trimming.
        var normalized = string.IsNullOrWhiteSpace(label) ? "QR menü" : label.Trim();
        if (normalized.Length > 80)
        {
            return Result.Failure<CreatedQrMenuToken>(Error.Validation("Etiket en fazla 80 karakter olabilir."));
        }

        // This check runs before BeginAsync, so a call with no user never opens a unit of work.
        if (!_session.UserId.HasValue)
        {
            return Result.Failure<CreatedQrMenuToken>(Error.Unauthorized("Aktif kullanıcı bulunamadı."));
        }

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            if (tableId is { } tid)
            {
                var table = await _tables.GetByIdAsync(tid, ct).ConfigureAwait(false);
                // A table from another branch gets the same not_found error as a table that does
                // not exist.
                if (table is null || table.BranchId != _session.BranchId)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<CreatedQrMenuToken>(new Error("not_found", "Masa bulunamadı."));
                }
            }

            // Only the hash of this value goes onto the entity; the plain value appears only in
            // the returned result.
            var plain = QrMenuTokenCodec.NewToken();
            var entity = new QrMenuToken
            {
                BranchId = _session.BranchId,
                TableId = tableId,
                TokenHash = QrMenuTokenCodec.Hash(plain),
                Label = normalized,
                CreatedBy = _session.UserId,
                UpdatedBy = _session.UserId,
                CreatedAtUtc = _clock.UtcNow,
            };

            await _tokens.InsertAsync(entity, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            return Result.Success(new CreatedQrMenuToken(entity.Id, entity.Label, entity.TableId, entity.CreatedAtUtc, plain));
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when ct has already been
            // cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
