/*
 * Updates a customer's profile inside one read-committed transaction. The name and credit limit
 * are validated first, then the customer is loaded for update and the name, phone and limit are
 * written through UpdateProfileAsync. The price list, external code and on-account flag go through
 * a second UpdateAsync, and only when they were requested and actually differ. The balance is
 * never written here.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Parties;

/// <summary>
/// Müşteri bilgilerini (ad, telefon, veresiye limiti) günceller.
/// Bakiye burada DEĞİŞMEZ.
/// </summary>
public sealed class UpdateCustomerService
{
    private readonly IUnitOfWork _uow;
    private readonly ICustomerRepository _customers;
    private readonly ILogger<UpdateCustomerService> _logger;

    public UpdateCustomerService(
        IUnitOfWork uow,
        ICustomerRepository customers,
        ILogger<UpdateCustomerService> logger)
    {
        _uow = uow;
        _customers = customers;
        _logger = logger;
    }

    // priceListId/externalCode yalnız setExtras=true iken uygulanır; onAccountAllowed yalnız değer verildiğinde uygulanır.
    public async Task<Result<bool>> ExecuteAsync(
        Guid id,
        string name,
        string? phone,
        decimal creditLimit,
        CancellationToken ct = default,
        Guid? priceListId = null,
        string? externalCode = null,
        bool setExtras = false,
        bool? onAccountAllowed = null)
    {
        // A credit limit of zero is accepted.
        if (string.IsNullOrWhiteSpace(name))
        {
            return Result.Failure<bool>(Shared.Errors.Error.Validation("Müşteri adı zorunlu"));
        }

        if (creditLimit < 0)
        {
            return Result.Failure<bool>(Shared.Errors.Error.Validation("Veresiye limiti negatif olamaz"));
        }

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // A missing customer rolls back immediately and returns NotFound.
            var customer = await _customers.GetForUpdateAsync(id, ct).ConfigureAwait(false);
            if (customer is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Shared.Errors.Error.NotFound("Müşteri"));
            }

            var cleanName = name.Trim();
            // A blank phone is stored as null, which clears any existing phone.
            var cleanPhone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();
            await _customers.UpdateProfileAsync(id, cleanName, cleanPhone, creditLimit, ct).ConfigureAwait(false);

            // Fiyat listesi ve hesap kodu yalnız setExtras=true iken uygulanır; böylece bu alanları
            // taşımayan çağıranlar mevcut PriceListId / ExternalCode değerlerini silmez.
            // Değerler aynıysa ayrıca yazılmaz.
            var code = string.IsNullOrWhiteSpace(externalCode) ? null : externalCode.Trim();
            // Changes are compared with the first read. Without setExtras, passing a null
            // priceListId or externalCode never clears the stored values.
            var extrasChanged = setExtras
                && (customer.PriceListId != priceListId || customer.ExternalCode != code);
            var onAccountChanged = onAccountAllowed is { } onAccount && customer.OnAccountAllowed != onAccount;
            if (extrasChanged || onAccountChanged)
            {
                // The customer is re-read after UpdateProfileAsync so the entity passed to
                // UpdateAsync reflects the profile just written rather than the earlier values;
                // the first instance is the fallback if this read returns null.
                var update = await _customers.GetForUpdateAsync(id, ct).ConfigureAwait(false) ?? customer;
                if (setExtras)
                {
                    update.PriceListId = priceListId;
                    update.ExternalCode = code;
                }

                if (onAccountAllowed is { } onAccountNew)
                {
                    update.OnAccountAllowed = onAccountNew;
                }

                await _customers.UpdateAsync(update, ct).ConfigureAwait(false);
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // The log uses the name as read before the update, not the new name.
            _logger.LogInformation("Müşteri güncellendi: {Name} ({Id})", customer.Name, customer.Id);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Müşteri güncellenirken hata: {Id}", id);
            // The error is logged first, then the rollback runs with CancellationToken.None so
            // cancellation cannot skip it.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Shared.Errors.Error.UnexpectedGeneric());
        }
    }
}
