/*
 * Updates an existing payment method definition. Name and code must be non-blank, must not match a
 * reserved system name, and must be unique among the other methods. All lookups and the write run
 * inside one unit-of-work transaction: any failure after BeginAsync rolls back, either through
 * FailAsync or the catch block, and success commits before logging. Kind and operator code are
 * only re-validated when at least one of them is supplied.
 */
using System.Globalization;
using System.Linq;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Cash;

public sealed class UpdatePaymentMethodService
{
    /// <summary>
    /// A fixed culture is used for name comparison, so casing rules do not depend on the thread's
    /// current culture.
    /// </summary>
    private static readonly CultureInfo TrCulture = new("tr-TR");

    /// <summary>
    /// Each entry is checked against both the trimmed name and the normalized code, ignoring case,
    /// so "cash" is rejected in either field.
    /// </summary>
    private static readonly string[] Reserved = ["Cash", "Card", "OnAccount", "Voucher", "Transfer"];

    private readonly IUnitOfWork _uow;
    private readonly IPaymentMethodRepository _methods;
    private readonly ILogger<UpdatePaymentMethodService> _logger;

    public UpdatePaymentMethodService(IUnitOfWork uow, IPaymentMethodRepository methods, ILogger<UpdatePaymentMethodService> logger)
    {
        _uow = uow;
        _methods = methods;
        _logger = logger;
    }

    public async Task<Result<PaymentMethodDef>> ExecuteAsync(
        Guid id, string name, string code, int sortOrder, bool isActive,
        CancellationToken ct = default, string? kind = null, string? operatorCode = null)
    {
        if (string.IsNullOrWhiteSpace(name)) return Result.Failure<PaymentMethodDef>(Error.Validation("Ödeme tipi adı zorunlu"));
        if (string.IsNullOrWhiteSpace(code)) return Result.Failure<PaymentMethodDef>(Error.Validation("Ödeme tipi kodu zorunlu"));

        var trimmedName = name.Trim();
        // Invariant upper-casing is culture-independent, so " visa " becomes "VISA" wherever it
        // runs.
        var normalizedCode = code.Trim().ToUpperInvariant();

        // This runs before the transaction begins, so reserved-value failures need no rollback.
        if (IsReserved(trimmedName) || IsReserved(normalizedCode))
            return Result.Failure<PaymentMethodDef>(Error.Validation("Bu ad/kod sistem yöntemlerine ayrılmış"));

        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var method = await _methods.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (method is null)
                return await FailAsync<PaymentMethodDef>(Error.NotFound("Ödeme tipi"), ct).ConfigureAwait(false);

            // Çakışma (ad) ve aynı kod için tüm listeyi tara; kod için case-insensitive eşitlik
            var all = await _methods.ListAsync(ct).ConfigureAwait(false);
            // The method's own Id is excluded, so resubmitting its current name or code is not a
            // conflict.
            if (all.Any(x => x.Id != id && string.Compare(x.Name, trimmedName, TrCulture, CompareOptions.IgnoreCase) == 0))
                return await FailAsync<PaymentMethodDef>(Error.Validation("Bu isimde ödeme tipi zaten var"), ct).ConfigureAwait(false);
            if (all.Any(x => x.Id != id && string.Equals(x.Code, normalizedCode, StringComparison.OrdinalIgnoreCase)))
                return await FailAsync<PaymentMethodDef>(Error.Validation("Bu kodda ödeme tipi zaten var"), ct).ConfigureAwait(false);

            // If kind validation fails below, UpdateAsync and CommitAsync are never reached and
            // the transaction is rolled back.
            method.Name = trimmedName;
            method.Code = normalizedCode;
            method.SortOrder = sortOrder;
            method.IsActive = isActive;

            if (kind is not null || operatorCode is not null)
            {
                // A missing kind falls back to the stored Kind. Normalize returns an error
                // message, or null on success with validated values in its out parameters.
                var k = PaymentMethodKinds.Normalize(kind ?? method.Kind, operatorCode,
                    out var validKind, out var validOp);
                if (k is not null) return await FailAsync<PaymentMethodDef>(Error.Validation(k), ct).ConfigureAwait(false);
                method.Kind = validKind;
                method.OperatorCode = validOp;
            }

            await _methods.UpdateAsync(method, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Ödeme tipi güncellendi: {Name} ({Id})", method.Name, method.Id);
            return Result.Success(method);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ödeme tipi güncellenirken hata: {Id}", id);
            // CancellationToken.None lets the rollback run even when the failure came from
            // cancellation of ct.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<PaymentMethodDef>(Error.UnexpectedGeneric());
        }
    }

    private static bool IsReserved(string value) =>
        Reserved.Any(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Used only after BeginAsync, so every early exit also closes the open transaction.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }
}
