/*
 * Maintains a customer's address book, supporting listing, adding, editing and soft-deleting
 * addresses, with the single default address enforced in service code. Every method runs in a
 * read-committed unit of work. Writes commit only after all their steps succeed, and any exception
 * is logged, rolled back and returned as an unexpected error. ListAsync is the exception: it rolls
 * back and then lets the error propagate. Validate and Clean shape the text before any storage
 * work: fields are checked on trimmed length, stored trimmed, and an empty note becomes null.
 * Creating a customer's first address makes it the default, Update never unsets a default, and
 * Delete promotes another address when the default is removed.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Müşterinin çoklu adres defteri. Yalnız kayıt tutar — teslimat/sipariş akışına
/// dokunmaz (o ayrı kapsam); POS sadece seçebilir.
/// </summary>
public sealed class CustomerAddressService
{
    /// <summary>
    /// These limits are counted in characters after trimming, which matches what Validate checks
    /// and what gets stored.
    /// </summary>
    public const int MaxLabel = 30;
    public const int MaxAddress = 500;
    public const int MaxNote = 300;

    private readonly IUnitOfWork _uow;
    private readonly ICustomerAddressRepository _addresses;
    private readonly ICustomerRepository _customers;
    private readonly ILogger<CustomerAddressService> _logger;

    /// <summary>Servisi bağımlılıklarıyla kurar.</summary>
    public CustomerAddressService(
        IUnitOfWork uow,
        ICustomerAddressRepository addresses,
        ICustomerRepository customers,
        ILogger<CustomerAddressService> logger)
    {
        _uow = uow;
        _addresses = addresses;
        _customers = customers;
        _logger = logger;
    }

    /// <summary>Müşterinin adresleri (varsayılan en üstte, <c>IsDefault</c>).</summary>
    public async Task<Result<IReadOnlyList<CustomerAddress>>> ListAsync(Guid customerId, CancellationToken ct = default)
    {
        // The method only reads, so the transaction is always rolled back; with no catch block, an
        // exception reaches the caller after the rollback.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var rows = await _addresses.ListByCustomerAsync(customerId, ct).ConfigureAwait(false);
            return Result.Success(rows);
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Yeni adres ekler. İlk adres her zaman varsayılan olur; <paramref name="isDefault"/>
    /// verilirse öncekiler düşürülür — varsayılan tekillik servis-seviye (unique index yok).
    /// </summary>
    public async Task<Result<Guid>> CreateAsync(
        Guid customerId, string label, string address, string? note, bool isDefault,
        CancellationToken ct = default)
    {
        // Validation happens before the transaction opens, so invalid input never reaches storage.
        var v = Validate(label, address, note);
        if (v is not null)
        {
            return Result.Failure<Guid>(v);
        }

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // An unknown customer id ends in a rollback and a not_found error before any address
            // row is written.
            var customer = await _customers.GetByIdAsync(customerId, ct).ConfigureAwait(false);
            if (customer is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(new Error("not_found", "Müşteri bulunamadı."));
            }

            var existing = await _addresses.ListByCustomerAsync(customerId, ct).ConfigureAwait(false);
            // A customer with no addresses who sends isDefault=false still gets an address with
            // IsDefault=true.
            var makeDefault = isDefault || existing.Count == 0;
            if (makeDefault)
            {
                // Clearing happens before the insert and commits together with it, so either both
                // steps succeed or neither does; null is passed here where UpdateAsync passes the
                // edited address's id.
                await _addresses.ClearDefaultAsync(customerId, null, ct).ConfigureAwait(false);
            }

            var entity = new CustomerAddress
            {
                CustomerId = customerId,
                Label = label.Trim(),
                Address = address.Trim(),
                Note = Clean(note),
                IsDefault = makeDefault
            };
            await _addresses.InsertAsync(entity, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Müşteri adresi eklendi: {AddressId}", entity.Id);
            return Result.Success(entity.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{CustomerId} müşterisine adres eklenemedi.", customerId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<Guid>(Error.Unexpected("Adres kaydedilemedi. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>Adresi günceller. Varsayılan işaretliyse diğerleri düşürülür.</summary>
    public async Task<Result<bool>> UpdateAsync(
        Guid customerId, Guid addressId, string label, string address, string? note, bool isDefault,
        CancellationToken ct = default)
    {
        var v = Validate(label, address, note);
        if (v is not null)
        {
            return Result.Failure<bool>(v);
        }

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var entity = await _addresses.GetByIdAsync(addressId, ct).ConfigureAwait(false);
            // An address that belongs to another customer returns the same not_found error as a
            // missing address.
            if (entity is null || entity.CustomerId != customerId)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(new Error("not_found", "Adres bulunamadı."));
            }

            // varsayılan adres elle düşürülemez — müşteri varsayılansız kalmasın diye
            var makeDefault = isDefault || entity.IsDefault;
            // Clearing runs only when the address is newly made default; editing the current
            // default with isDefault=false keeps it default and skips the clear.
            if (makeDefault && !entity.IsDefault)
            {
                await _addresses.ClearDefaultAsync(customerId, addressId, ct).ConfigureAwait(false);
            }

            // The loaded entity's fields are overwritten and then saved with a single UpdateAsync
            // call.
            entity.Label = label.Trim();
            entity.Address = address.Trim();
            entity.Note = Clean(note);
            entity.IsDefault = makeDefault;
            await _addresses.UpdateAsync(entity, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{AddressId} adresi güncellenemedi.", addressId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.Unexpected("Adres güncellenemedi. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>
    /// Adresi yumuşak siler. Varsayılan silindiyse bir sonraki adres varsayılan
    /// olur — sipariş/teslimat/POS müşteriyi adressiz bırakmasın.
    /// </summary>
    public async Task<Result<bool>> DeleteAsync(Guid customerId, Guid addressId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var entity = await _addresses.GetByIdAsync(addressId, ct).ConfigureAwait(false);
            if (entity is null || entity.CustomerId != customerId)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(new Error("not_found", "Adres bulunamadı."));
            }

            // The soft delete comes first, and the lookup below still excludes addressId in case
            // the listing returns the row that was just deleted.
            await _addresses.SoftDeleteAsync(addressId, ct).ConfigureAwait(false);
            if (entity.IsDefault)
            {
                // silinen adres dışındaki ilk adres varsayılan yapılır
                var next = (await _addresses.ListByCustomerAsync(customerId, ct).ConfigureAwait(false))
                    .FirstOrDefault(a => a.Id != addressId);
                // Which address gets promoted depends on the order ListByCustomerAsync returns; if
                // none remains, the customer is left with no address and no default.
                if (next is not null)
                {
                    next.IsDefault = true;
                    await _addresses.UpdateAsync(next, ct).ConfigureAwait(false);
                }
            }
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{AddressId} adresi silinemedi.", addressId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.Unexpected("Adres silinemedi. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>
    /// Checks label, then address, then note, and returns the first rule that fails, or null when
    /// all pass; a null note is allowed.
    /// </summary>
    private static Error? Validate(string label, string address, string? note)
    {
        if (string.IsNullOrWhiteSpace(label))
            return Error.Validation("Adres etiketi zorunlu (Ev, İş…)");
        // Length is measured after trimming, so "  Ev  " counts as 2 characters.
        if (label.Trim().Length > MaxLabel)
            return Error.Validation($"Etiket en çok {MaxLabel} karakter olabilir");
        if (string.IsNullOrWhiteSpace(address))
            return Error.Validation("Adres zorunlu");
        if (address.Trim().Length > MaxAddress)
            return Error.Validation($"Adres en çok {MaxAddress} karakter olabilir");
        // A note made only of whitespace passes this check and is then stored as null by Clean.
        if (note is not null && note.Trim().Length > MaxNote)
            return Error.Validation($"Tarif en çok {MaxNote} karakter olabilir");
        return null;
    }

    /// <summary>
    /// Maps null, empty and whitespace-only text to null and trims anything else.
    /// </summary>
    private static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
