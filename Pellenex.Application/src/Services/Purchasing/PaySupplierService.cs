/*
 * Records a payment to a supplier and lowers that supplier's balance, with both writes in one
 * ReadCommitted transaction. With a requestId and a registered idempotency store, an earlier
 * result under that id is returned, or a conflict if its payload hash differs. Otherwise the
 * record is written in the same transaction. A concurrent duplicate's unique violation is settled
 * by ResolveRaceAsync, which reads the winner's record in a fresh transaction.
 */
using System;
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Domain.Parties;
using Pellenex.Domain.Purchasing;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Purchasing;

/// <summary>
/// Tedarikçi ödemesi kaydeder (borç azalır).
/// Atomik: ödeme + tedarikçi bakiyesi (tek işlem, sunucu DB transaction'ı).
/// <para>İsteğe bağlı <c>requestId</c> ile tekrar oynatma koruması
/// (<see cref="IIdempotencyStore"/>, <c>supplier.payment</c> işlemi).</para>
/// </summary>
public sealed class PaySupplierService
{
    private readonly IUnitOfWork _uow;
    private readonly ISupplierRepository _suppliers;
    private readonly ISupplierPaymentRepository _payments;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<PaySupplierService> _logger;

    /// <summary>İsteğe bağlı idempotency deposu.</summary>
    private readonly IIdempotencyStore? _idempotency;

    public PaySupplierService(
        IUnitOfWork uow,
        ISupplierRepository suppliers,
        ISupplierPaymentRepository payments,
        IPosSession session,
        IClock clock,
        ILogger<PaySupplierService> logger,
        IIdempotencyStore? idempotency = null)
    {
        _uow = uow;
        _suppliers = suppliers;
        _payments = payments;
        _session = session;
        _clock = clock;
        _logger = logger;
        _idempotency = idempotency;
    }

    public async Task<Result<Guid>> ExecuteAsync(
        Guid supplierId, decimal amount, string? note,
        CancellationToken ct = default, Guid? requestId = null)
    {
        // Guid.Empty is rejected, while a null requestId simply turns replay protection off.
        if (requestId == Guid.Empty)
        {
            return Result.Failure<Guid>(Error.Validation("İşlem kimliği boş olamaz."));
        }

        // The hash covers the supplier id, the amount and the untrimmed note. It stays null when
        // replay protection is off, and the later null-forgiving uses rely on the same condition.
        var payloadHash = requestId is not null && _idempotency is not null
            ? IdempotencyHasher.Compute(new { SupplierId = supplierId, Amount = amount, Note = note })
            : null;

        // This check runs before the transaction opens, so a zero or negative amount never starts
        // one.
        if (amount <= 0.0m)
        {
            return Result.Failure<Guid>(Error.Validation("Ödeme tutarı sıfırdan büyük olmalı"));
        }

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var supplier = await _suppliers.GetForUpdateAsync(supplierId, ct).ConfigureAwait(false);

            // İsteğe bağlı tekrar-oynatma koruması (idempotency). Kayıt aynı transaction içinde
            // yapılır; eşzamanlı bir tekrar 23505 ile aşağıda yakalanır.
            if (requestId.HasValue && _idempotency is not null)
            {
                // The replay check runs before the supplier null check, so a repeated request gets
                // its stored result even if the supplier can no longer be found. Nothing has been
                // written yet, so a plain rollback precedes the return.
                var replay = await _idempotency
                    .TryGetAsync("supplier.payment", requestId.Value, ct)
                    .ConfigureAwait(false);

                if (replay is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return replay.PayloadHash == payloadHash
                        ? Result.Success(replay.ResultId)
                        : Result.Failure<Guid>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                }
            }

            if (supplier is null)
            {
                return await FailAsync<Guid>(Error.NotFound("Tedarikçi"), ct);
            }

            // A whitespace-only note is stored as null and other notes are trimmed. CreatedBy
            // falls back to Guid.Empty when the session has no user.
            var payment = new SupplierPayment
            {
                Id = Guid.NewGuid(),
                SupplierId = supplierId,
                Amount = amount,
                Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
                PaidAtUtc = _clock.UtcNow,
                CreatedBy = _session.UserId ?? Guid.Empty
            };
            await _payments.InsertAsync(payment, ct).ConfigureAwait(false);

            // For example, a balance of 500 with a payment of 120 becomes 380.
            supplier.Balance -= amount;
            await _suppliers.UpdateAsync(supplier, ct).ConfigureAwait(false);

            if (requestId.HasValue && _idempotency is not null)
            {
                // The record shares the payment's transaction, so one rollback removes both. A
                // concurrent request with the same id surfaces as SQLSTATE 23505 and goes to the
                // filtered catch.
                await _idempotency
                    .RecordAsync("supplier.payment", requestId.Value, payloadHash!,
                        payment.Id, ct)
                    .ConfigureAwait(false);
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Tedarikçi ödemesi kaydedildi: {SupplierId}, {Amount}", supplierId, amount);

            return Result.Success(payment.Id);
        }
        catch (DbException ex) when (ex.SqlState == "23505" && requestId.HasValue && _idempotency is not null
            && IdempotencyConstraint.IsViolation(ex))
        {
            // İki eşzamanlı tekrar: birincisi commit etti, ikincisi insert sırasında
            // 23505 aldı. İkincisine belirsiz unique hata yerine deterministik sonuç
            // dön: aynı kayıt tekrarı (aynı hash) → ilkinin sonucu; farklı içerik → Conflict.
            return await ResolveRaceAsync(requestId.Value, payloadHash!, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Hata durumunda işlemi geri al ve genel hata dön.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // Any other exception, including cancellation, ends here. The transaction is rolled
            // back with CancellationToken.None, and the caller gets a generic error instead of the
            // exception.
            _logger.LogError(ex, "Tedarikçi ödemesi kaydedilirken hata: {SupplierId}", supplierId);
            return Result.Failure<Guid>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Idempotency unique yarışını çözer: mevcut işlemi geri alır, replay kaydını
    /// ayrı ve kısa bir işlemde okuyup sonuç verir.
    /// </summary>
    private async Task<Result<Guid>> ResolveRaceAsync(Guid requestId, string payloadHash, CancellationToken ct)
    {
        // İptal edilmiş token'la rollback fırlatmasın diye CancellationToken.None kullanılır.
        await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);

        // The earlier transaction was already rolled back, so the winner's record is read in a new
        // short one. CancellationToken.None keeps this running even after the caller cancels.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
        try
        {
            var replay = await _idempotency!
                .TryGetAsync("supplier.payment", requestId, CancellationToken.None)
                .ConfigureAwait(false);

            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);

            // A matching hash returns the first request's payment id, and a different hash gives a
            // conflict. A missing record gives an unexpected error.
            return replay is not null && replay.PayloadHash == payloadHash
                ? Result.Success(replay.ResultId)
                : replay is not null
                    ? Result.Failure<Guid>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"))
                    : Result.Failure<Guid>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
        }
        catch
        {
            // The rethrown exception escapes ExecuteAsync, because sibling catch blocks do not
            // handle exceptions raised inside a catch.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Rolls back with the caller's token before returning the error, so expected failures never
    /// leave the transaction open.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);

        return Result.Failure<T>(error);
    }
}
