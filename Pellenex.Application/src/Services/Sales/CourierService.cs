/*
 * Lists, creates and updates couriers; a courier is retired by clearing IsActive, not by removal.
 * Each public method opens its own unit-of-work transaction, loads the whole courier list from the
 * repository and does filtering, lookup by id and the duplicate-name check in memory. Validate
 * runs before any transaction starts. Stored values are trimmed, and a blank phone or note is
 * stored as null. The write paths roll back and turn any exception into an Unexpected failure
 * instead of rethrowing it.
 */
using System.Data;
using System.Globalization;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

/// <summary>Kurye yöneticisi: liste / ekle / güncelle.
/// Silme yok, kurye pasifleştirilir.</summary>
public sealed class CourierService
{
    /// <summary>
    /// Limits apply to trimmed input, so an 85-character name with five leading spaces passes
    /// Validate as 80 characters.
    /// </summary>
    public const int MaxName = 80, MaxPhone = 30, MaxNote = 300;
    /// <summary>
    /// Both CreateAsync and UpdateAsync return this Validation text when another courier already
    /// has the name.
    /// </summary>
    public const string DuplicateNameMessage = "Bu adla bir kurye zaten kayıtlı";
    /// <summary>
    /// Turkish culture for SameName, so case-insensitive matching follows Turkish casing rules for
    /// dotted and dotless I.
    /// </summary>
    private static readonly CultureInfo Tr = new("tr-TR");

    private readonly IUnitOfWork uow;
    private readonly ICourierRepository couriers;
    private readonly ILogger<CourierService> logger;

    public CourierService(IUnitOfWork uow, ICourierRepository couriers, ILogger<CourierService> logger)
    {
        this.uow = uow;
        this.couriers = couriers;
        this.logger = logger;
    }

    public async Task<Result<IReadOnlyList<Courier>>> ListAsync(bool includeInactive, CancellationToken ct = default)
    {
        // The transaction is read-only and is rolled back in the finally block even on success,
        // with CancellationToken.None so that a cancelled call still releases it.
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var all = await couriers.ListAsync(ct).ConfigureAwait(false);
            // With includeInactive the repository list is returned as it is; otherwise a new list
            // holding only active couriers is returned.
            var list = includeInactive ? all : all.Where(c => c.IsActive).ToList();
            return Result.Success(list);
        }
        finally { await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
    }

    public async Task<Result<Guid>> CreateAsync(string? name, string? phone, string? note,
        CancellationToken ct = default)
    {
        // Validation runs before the transaction begins, so invalid input never reaches the
        // database.
        var v = Validate(name, phone, note);
        if (v is not null) return Result.Failure<Guid>(v);

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var all = await couriers.ListAsync(ct).ConfigureAwait(false);
            // Inactive couriers are included in the check, so a deactivated courier's name stays
            // taken.
            if (all.Any(c => SameName(c.Name, name!)))
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(Error.Validation(DuplicateNameMessage));
            }

            // name! cannot be null here because Validate rejects null or blank names.
            var courier = new Courier
            {
                Name = name!.Trim(),
                Phone = Clean(phone),
                Note = Clean(note),
                IsActive = true
            };
            await couriers.InsertAsync(courier, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);

            logger.LogInformation("Kurye eklendi: {CourierId}", courier.Id);
            return Result.Success(courier.Id);
        }
        catch (Exception ex)
        {
            // Every exception is caught here, cancellation included: it is logged, rolled back
            // with CancellationToken.None and returned as a generic Unexpected error.
            logger.LogError(ex, "Kurye eklenemedi.");
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<Guid>(Error.Unexpected("Kurye eklenemedi. Lütfen yeniden deneyin."));
        }
    }

    public async Task<Result<bool>> UpdateAsync(Guid id, string? name, string? phone, string? note, bool isActive,
        CancellationToken ct = default)
    {
        var v = Validate(name, phone, note);
        if (v is not null) return Result.Failure<bool>(v);

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var all = await couriers.ListAsync(ct).ConfigureAwait(false);
            var courier = all.FirstOrDefault(c => c.Id == id);
            if (courier is null)
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                // A missing id gives an error with code not_found, which is kept apart from the
                // validation errors.
                return Result.Failure<bool>(new Error("not_found", "Kurye bulunamadı."));
            }
            // The courier being updated is excluded, so changing only the casing or spacing of its
            // own name is allowed.
            if (all.Any(c => c.Id != id && SameName(c.Name, name!)))
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.Validation(DuplicateNameMessage));
            }

            // Every field is overwritten: a null or blank phone or note clears it, and isActive
            // false deactivates the courier.
            courier.Name = name!.Trim();
            courier.Phone = Clean(phone);
            courier.Note = Clean(note);
            courier.IsActive = isActive;
            await couriers.UpdateAsync(courier, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);

            logger.LogInformation("Kurye güncellendi: {CourierId} (aktif: {IsActive})", id, isActive);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{CourierId} kuryesi güncellenemedi.", id);
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.Unexpected("Kurye güncellenemedi. Lütfen yeniden deneyin."));
        }
    }

    private static Error? Validate(string? name, string? phone, string? note)
    {
        if (string.IsNullOrWhiteSpace(name)) return Error.Validation("Kurye adı zorunlu");
        if (name.Trim().Length > MaxName) return Error.Validation($"Kurye adı en çok {MaxName} karakter olabilir");
        // A null phone or note passes; only over-long trimmed values fail, and checking stops at
        // the first error found.
        if (phone is not null && phone.Trim().Length > MaxPhone) return Error.Validation($"Telefon en çok {MaxPhone} karakter olabilir");
        if (note is not null && note.Trim().Length > MaxNote) return Error.Validation($"Not en çok {MaxNote} karakter olabilir");
        return null;
    }

    /// <summary>
    /// Both sides are trimmed before comparing, so "Ayşe " and "AYŞE" count as the same name.
    /// </summary>
    private static bool SameName(string a, string b) =>
        string.Compare(a.Trim(), b.Trim(), Tr, CompareOptions.IgnoreCase) == 0;

    /// <summary>
    /// Null or whitespace-only input becomes null; any other value is returned trimmed.
    /// </summary>
    private static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
