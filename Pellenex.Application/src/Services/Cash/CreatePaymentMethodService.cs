/*
 * Validates and inserts a new payment method definition. Kind/operator, empty-field and
 * reserved-word checks run in memory first, so rejected input never opens a transaction. Only then
 * does the unit of work begin. Inside it the existing methods are loaded for duplicate checks, and
 * the new row is inserted and committed. Expected refusals inside the transaction go through
 * FailAsync so the begun transaction is rolled back. Any exception is logged, rolled back and
 * returned as a generic unexpected error.
 */
using System.Globalization;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Cash;

/// <summary>Yeni ödeme tipi ekleme. Çakışan ya da sistem yöntemleriyle uyuşan ad/kod
/// için hata döner.</summary>
public sealed class CreatePaymentMethodService
{
    /// <summary>
    /// Name duplicates are compared under Turkish culture, so letter pairs such as I/ı and İ/i fold
    /// the Turkish way rather than ordinally.
    /// </summary>
    private static readonly CultureInfo TrCulture = new("tr-TR");

    /// <summary>
    /// These words may not be used for custom methods. IsReserved matches them case-insensitively
    /// against both the trimmed name and the upper-cased code.
    /// </summary>
    private static readonly string[] Reserved = { "Cash", "Card", "OnAccount", "Voucher", "Transfer" };

    private readonly IUnitOfWork _uow;
    private readonly IPaymentMethodRepository _methods;
    private readonly ILogger<CreatePaymentMethodService> _logger;

    public CreatePaymentMethodService(IUnitOfWork uow, IPaymentMethodRepository methods,
        ILogger<CreatePaymentMethodService> logger)
    {
        _uow = uow;
        _methods = methods;
        _logger = logger;
    }

    public async Task<Result<PaymentMethodDef>> ExecuteAsync(string name, string code, int sortOrder, bool isActive = true,
        CancellationToken ct = default, string? kind = null, string? operatorCode = null)
    {
        // Tip/operatör katalog + çapraz alan doğrulaması — DB'siz, transaction dışı.
        var kindError = PaymentMethodKinds.Normalize(kind, operatorCode, out var normalizedKind, out var normalizedOperator);
        // The kind is checked first, so a bad kind is reported even when the name or code is also
        // missing.
        if (kindError is not null)
            return Result.Failure<PaymentMethodDef>(Error.Validation(kindError));

        if (string.IsNullOrWhiteSpace(name))
            return Result.Failure<PaymentMethodDef>(Error.Validation("Ödeme tipi adı zorunlu"));
        if (string.IsNullOrWhiteSpace(code))
            return Result.Failure<PaymentMethodDef>(Error.Validation("Ödeme tipi kodu zorunlu"));

        var trimmedName = name.Trim();
        // Codes are stored trimmed and invariant upper-cased, so " visa " becomes "VISA". The name
        // keeps its own casing after trimming.
        var normalizedCode = code.Trim().ToUpperInvariant();
        if (IsReserved(trimmedName) || IsReserved(normalizedCode))
            return Result.Failure<PaymentMethodDef>(Error.Validation("Bu ad/kod sistem yöntemlerine ayrılmış"));

        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var existing = await _methods.ListAsync(ct).ConfigureAwait(false);
            // Names use Turkish culture-aware case-insensitive comparison. Codes use ordinal
            // ignore-case, which suffices because the new code is already invariant upper-case.
            if (existing.Any(x => string.Compare(x.Name, trimmedName, TrCulture, CompareOptions.IgnoreCase) == 0))
                return await FailAsync<PaymentMethodDef>(Error.Validation("Bu isimde ödeme tipi zaten var"), ct);
            if (existing.Any(x => string.Equals(x.Code, normalizedCode, StringComparison.OrdinalIgnoreCase)))
                return await FailAsync<PaymentMethodDef>(Error.Validation("Bu kodda ödeme tipi zaten var"), ct);

            var method = new PaymentMethodDef
            {
                Name = trimmedName,
                Code = normalizedCode,
                SortOrder = sortOrder,
                IsActive = isActive,
                Kind = normalizedKind,
                OperatorCode = normalizedOperator,
            };
            await _methods.InsertAsync(method, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Yeni ödeme tipi eklendi: {Name} ({Code})", method.Name, method.Code);
            return Result.Success(method);
        }
        catch (Exception ex)
        {
            // The raw, untrimmed name argument is logged here.
            _logger.LogError(ex, "Ödeme tipi eklenirken hata: {Name}", name);
            // CancellationToken.None lets the rollback still run when ct itself was cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<PaymentMethodDef>(Error.UnexpectedGeneric());
        }
    }

    private static bool IsReserved(string value)
        => Reserved.Any(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rolls back the open transaction, then wraps the given error as a failure. Unlike the catch
    /// path, it passes ct to the rollback.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }
}
