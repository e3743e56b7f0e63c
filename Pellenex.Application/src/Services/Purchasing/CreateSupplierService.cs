/*
 * Adds a supplier in its own transaction, with only the name required. Phone and tax number are
 * trimmed or stored as null when blank. The balance starts at zero in TRY and the supplier is
 * active. Any exception rolls back and becomes a generic failure.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Parties;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Purchasing;

/// <summary>
/// Hızlı tedarikçi ekleme.
/// Yalnızca ad zorunlu; telefon ve vergi numarası opsiyonel.
/// </summary>
public sealed class CreateSupplierService
{
    private readonly IUnitOfWork _uow;
    private readonly ISupplierRepository _suppliers;
    private readonly ILogger<CreateSupplierService> _logger;

    public CreateSupplierService(IUnitOfWork uow, ISupplierRepository suppliers, ILogger<CreateSupplierService> logger)
    {
        _uow = uow;
        _suppliers = suppliers;
        _logger = logger;
    }

    public async Task<Result<Supplier>> ExecuteAsync(
        string name,
        string? phone,
        string? taxNo,
        CancellationToken ct = default)
    {
        // A blank name is rejected before any transaction opens, so nothing needs rolling back.
        if (string.IsNullOrWhiteSpace(name))
            return Result.Failure<Supplier>(Error.Validation("Tedarikçi adı zorunlu"));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var supplier = new Supplier
            {
                Name = name.Trim(),
                Phone = Normalize(phone),
                TaxNo = Normalize(taxNo),
                Balance = 0m,
                Currency = "TRY",
                IsActive = true
            };

            await _suppliers.InsertAsync(supplier, ct).ConfigureAwait(false);
            // The supplier is logged and returned only after the commit succeeds.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Yeni tedarikçi eklendi: {Name} ({Id})", supplier.Name, supplier.Id);
            return Result.Success(supplier);
        }
        catch (Exception ex)
        {
            // CancellationToken.None keeps the rollback running even if ct was cancelled; the
            // untrimmed name is logged.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Tedarikçi eklenirken hata: {Name}", name);
            return Result.Failure<Supplier>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Turns null, empty or whitespace-only input into null and trims anything else, e.g. " 555 "
    /// becomes "555".
    /// </summary>
    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
