/*
 * Creates an active customer with a zero balance and TRY currency in its own ReadCommitted
 * transaction, and returns the new entity. Callers outside the Owner, Admin, Manager and Cashier
 * roles can still create customers, but their credit limit, price list and on-account choice are
 * overridden. Validation runs before the transaction opens, and insert or commit failures are
 * logged, rolled back and reported as a generic error.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Parties;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Parties;

public sealed class CreateCustomerService(
    IUnitOfWork uow,
    ICustomerRepository customers,
    ILogger<CreateCustomerService> logger,
    ICurrentUser user)
{
    /// <summary>Veresiye ticari politika kararlarını yalnız yönetici ve yetkili kasiyer yönetebilir.</summary>
    public async Task<Result<Customer>> ExecuteAsync(string name, string? phone, decimal creditLimit = 0m, CancellationToken ct = default, Guid? priceListId = null, string? externalCode = null, bool? onAccountAllowed = null)
    {
        // Other roles always get a zero limit, no price list and on-account explicitly false. For
        // these roles a null onAccountAllowed later defaults to true.
        if (user.Role is not (UserRole.Owner or UserRole.Admin or UserRole.Manager or UserRole.Cashier))
        {
            creditLimit = 0m;
            priceListId = null;
            onAccountAllowed = false;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return Result.Failure<Customer>(Error.Validation("Müşteri adı zorunlu"));
        }

        // This runs after the role override, so a negative limit from an unprivileged caller has
        // already become 0 and passes.
        if (creditLimit < 0m)
        {
            return Result.Failure<Customer>(Error.Validation("Veresiye limiti negatif olamaz"));
        }

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            // Whitespace-only phone and external code values are stored as null rather than as
            // empty strings.
            var customer = new Customer
            {
                Name = name.Trim(),
                Phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim(),
                Balance = 0m,
                CreditLimit = creditLimit,
                Currency = "TRY",
                IsActive = true,
                OnAccountAllowed = onAccountAllowed ?? true,
                PriceListId = priceListId,
                ExternalCode = string.IsNullOrWhiteSpace(externalCode) ? null : externalCode.Trim()
            };

            await customers.InsertAsync(customer, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);

            logger.LogInformation("Yeni müşteri eklendi: {Name} ({Id})", customer.Name, customer.Id);
            return Result.Success(customer);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Müşteri eklenirken hata: {Name}", name);
            // The rollback uses CancellationToken.None so it still runs when the failure came from
            // cancelling ct.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<Customer>(Error.UnexpectedGeneric());
        }
    }
}
