/*
 * Records a paid-in or paid-out movement on the current shift's drawer and returns the new
 * movement's id. ExecuteAsync validates and normalizes every input before any transaction opens,
 * then in one read-committed unit of work reads the current shift, checks for an earlier result
 * under the same request id, inserts the movement, records the idempotency entry and commits. A
 * retry with the same request id and the same normalized fields gets the first movement's id back,
 * while different fields give a conflict. A unique violation on the idempotency key goes to
 * ResolveRaceAsync, which rereads the stored record in a fresh transaction; any other exception
 * rolls back and returns a generic unexpected error.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Application.Services.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Common;

namespace Pellenex.Application.Services.Cash;

/// <summary>
/// Paid-in / paid-out: a non-sale movement on the current shift's drawer. No ledger effect,
/// so it does not touch the closed day.
/// 
/// Categories: paid-in pairs with FloatAdd (or Other — unknown money always
/// surfaces); paid-out with Expense (petty cash), BankDeposit (the common cash-out), or Other.
/// "Other" carries a required note for either direction.
/// </summary>
public sealed class RecordCashMovementService
{
    /// <summary>Idempotency scope — shared key space with the POS.</summary>
    public const string IdempotencyScope = "cash.movement";

    private readonly IUnitOfWork _uow;
    private readonly ICashSessionRepository _sessions;
    private readonly ITerminalRepository _terminals;
    private readonly ICashMovementRepository _movements;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<RecordCashMovementService> _logger;
    /// <summary>
    /// Optional; when null, a requestId is ignored entirely: no hash is computed, no replay is
    /// looked up and nothing is recorded.
    /// </summary>
    private readonly IIdempotencyStore? _idempotency;

    public RecordCashMovementService(
        IUnitOfWork uow,
        ICashSessionRepository sessions,
        ITerminalRepository terminals,
        ICashMovementRepository movements,
        IPosSession session,
        IClock clock,
        ILogger<RecordCashMovementService> logger,
        IIdempotencyStore? idempotency = null)
    {
        _uow = uow;
        _sessions = sessions;
        _terminals = terminals;
        _movements = movements;
        _session = session;
        _clock = clock;
        _logger = logger;
        _idempotency = idempotency;
    }

    /// <param name="direction">"In" (para girdi) or "Out" (para çıktı).</param>
    /// <param name="category">
    /// The fixed reason key (see class remarks) — never free text.
    /// </param>
    public async Task<Result<Guid>> ExecuteAsync(string direction, string category,
        decimal amount, string? note, Guid? requestId = null, CancellationToken ct = default)
    {
        // Only an explicit Guid.Empty is rejected; a null requestId is allowed and just skips
        // idempotency.
        if (requestId == Guid.Empty)
            return Result.Failure<Guid>(Error.Validation("İşlem kimliği boş olamaz."));
        // The amount is overwritten with its normalized value, so the zero check, the hash and the
        // stored movement all use that value.
        if (!SaleMoney.TryNormalizeAmount(amount, out amount))
            return Result.Failure<Guid>(Error.Validation("Tutar en fazla iki ondalık basamak içerebilir."));
        // Runs after normalization, so zero and negative amounts are both rejected here.
        if (amount <= decimal.Zero)
            return Result.Failure<Guid>(Error.Validation("Tutar sıfırdan büyük olmalı."));

        // Ordinal match, so only exactly "In" or "Out" passes; "in", " Out" and null all fail the
        // check below.
        var isIn = string.Equals(direction, "In", StringComparison.Ordinal);
        if (!isIn && !string.Equals(direction, "Out", StringComparison.Ordinal))
            return Result.Failure<Guid>(Error.Validation("Yön In ya da Out olmalı."));

        // Allowed keys per direction, also matched ordinally; for example, "In" with "Expense"
        // fails, as does any key differing in case.
        string[] allowed = isIn
            ? ["FloatAdd", "Other"]
            : ["Expense", "BankDeposit", "Other"];
        if (!allowed.Contains(category, StringComparer.Ordinal))
            return Result.Failure<Guid>(Error.Validation(isIn
                ? "Kasa girişi için kategori Para ekleme (FloatAdd) ya da Diğer (Other) olmalı."
                : "Kasa çıkışı için kategori Gider (Expense), Bankaya yatırma (BankDeposit) ya da Diğer (Other) olmalı."));

        // Whitespace-only notes fold to null, so "Other" with "   " is rejected, and a non-Other
        // movement with a blank note later stores its label as Reason.
        var trimmedNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        if (category == "Other" && trimmedNote is null)
            return Result.Failure<Guid>(Error.Validation("Diğer hareketler için açıklama girin."));

        // Hash the normalized fields, not the raw input — trimming/blank folding must not
        // make two retries of the same movement hash differently.
        var payloadHash = requestId.HasValue && _idempotency is not null
            ? IdempotencyHasher.Compute(new { Direction = direction, Category = category, Amount = amount, Note = trimmedNote })
            : null;

        // The transaction starts only after all validation, so invalid input never opens a unit of
        // work.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The shift is read with forUpdate before the replay check, so once no shift is open
            // even a genuine retry returns "no open shift" rather than its earlier result.
            var shift = await CurrentShift.FindAsync(_sessions, _terminals, _session, forUpdate: true, ct).ConfigureAwait(false);
            if (shift is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(Error.Validation("Kasada açık vardiya yok"));
            }

            if (requestId.HasValue && _idempotency is not null)
            {
                // A stored record means nothing is written: the transaction is rolled back and the
                // hash comparison decides between the original id and a Conflict.
                var replay = await _idempotency.TryGetAsync(IdempotencyScope, requestId.Value, ct).ConfigureAwait(false);
                if (replay is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return replay.PayloadHash == payloadHash
                        ? Result.Success(replay.ResultId)
                        : Result.Failure<Guid>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                }
            }

            // Branch and currency come from the shift; Reason is the trimmed note or, failing
            // that, the label, so Out/BankDeposit with no note stores "Bankaya yatırma".
            var movement = new CashMovement
            {
                Id = Guid.NewGuid(),
                CashSessionId = shift.Id,
                BranchId = shift.BranchId,
                Type = isIn ? CashMovementType.In : CashMovementType.Out,
                Amount = amount,
                Currency = shift.Currency,
                OccurredAtUtc = _clock.UtcNow,
                Reason = trimmedNote ?? CategoryLabel(category),
                Category = category,
                CreatedBy = _session.UserId
            };
            await _movements.InsertAsync(movement, ct).ConfigureAwait(false);

            // Recorded in the same transaction as the insert, so the movement and its idempotency
            // entry commit together or not at all; payloadHash is non-null here because it was
            // computed under the same condition.
            if (requestId.HasValue && _idempotency is not null)
                await _idempotency.RecordAsync(IdempotencyScope, requestId.Value, payloadHash!,
                    movement.Id, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Kasa hareketi kaydedildi: {Direction} {Category} {Amount}, vardiya {SessionId}",
                direction, category, amount, shift.Id);
            return Result.Success(movement.Id);
        }
        // 23505 on the idempotency key: a concurrent retry of the same request won the race,
        // so the outcome is decided by replaying its stored record.
        catch (DbException dex) when (dex.SqlState == "23505"
            && requestId is not null && _idempotency is not null
            && IdempotencyConstraint.IsViolation(dex))
        {
            // Reached only for SQLSTATE 23505 that IdempotencyConstraint matches and only when
            // idempotency is active; other database errors fall through to the generic catch
            // below. The failed transaction is still open here and ResolveRaceAsync rolls it back
            // first.
            return await ResolveRaceAsync(requestId.Value, payloadHash!).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // CancellationToken.None lets the rollback run even when ct has already been
            // cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Kasa hareketi kaydedilirken hata");
            return Result.Failure<Guid>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>Turkish label for the fixed key. Unknown keys read as plain "Diğer".</summary>
    internal static string CategoryLabel(string category) => category switch
    {
        "Expense" => "Gider",
        "BankDeposit" => "Bankaya yatırma",
        "FloatAdd" => "Para ekleme",
        _ => "Diğer"
    };

    /// <summary>
    /// Decides a unique-violation's outcome by replaying the stored idempotency record in a
    /// fresh transaction.
    /// </summary>
    private async Task<Result<Guid>> ResolveRaceAsync(Guid requestId, string payloadHash)
    {
        // The failed transaction is discarded before a new one is opened, so the read below runs
        // in a fresh read-committed transaction where the competing request's committed record is
        // visible.
        await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
        try
        {
            var replay = await _idempotency!.TryGetAsync(IdempotencyScope, requestId, CancellationToken.None)
                .ConfigureAwait(false);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // Three outcomes: a matching hash returns the competing request's id, a different hash
            // is a Conflict, and no stored record at all is an Unexpected error.
            return replay is not null && replay.PayloadHash == payloadHash
                ? Result.Success(replay.ResultId)
                : replay is not null
                    ? Result.Failure<Guid>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"))
                    : Result.Failure<Guid>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
        }
        catch
        {
            // The rethrow leaves ExecuteAsync too, because it is thrown from inside that method's
            // catch clause and its generic catch does not apply.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
