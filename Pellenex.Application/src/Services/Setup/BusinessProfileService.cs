/*
 * Validates and stores a business profile, and reads it back for the setup screen and for receipt
 * headers. The repository's GetAsync takes no key and returns one profile row or null, so a save
 * either inserts the first row or updates that row. Every database access runs inside a
 * read-committed unit of work. Reads are always rolled back, and only SaveAsync commits. The
 * receipt-header read turns any failure into a logged warning and a null result, so its caller can
 * fall back to configuration.
 */
using System.Linq;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Setup;

public sealed class BusinessProfileService
{
    /// <summary>
    /// Length limits apply to trimmed values and count UTF-16 characters. Only the name is
    /// required; the other fields may be null.
    /// </summary>
    public const int MaxName = 120;
    public const int MaxAddress = 300;
    public const int MaxPhone = 30;
    public const int MaxTaxOffice = 80;

    private readonly IUnitOfWork _uow;
    private readonly IBusinessProfileRepository _profiles;
    private readonly IClock _clock;
    private readonly ICurrentUser _user;
    private readonly ILogger<BusinessProfileService> _logger;

    public BusinessProfileService(IUnitOfWork uow, IBusinessProfileRepository profiles, IClock clock, ICurrentUser user, ILogger<BusinessProfileService> logger)
    { _uow = uow; _profiles = profiles; _clock = clock; _user = user; _logger = logger; }

    public async Task<Result<BusinessProfileDto>> GetAsync(CancellationToken ct = default)
    {
        // The transaction exists only for the read. The finally block rolls it back whether the
        // read succeeded or threw, so nothing is ever written here.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try { var row = await _profiles.GetAsync(ct).ConfigureAwait(false); return Result.Success(ToDto(row)); }
        finally { await _uow.RollbackAsync(ct).ConfigureAwait(false); }
    }

    /// <summary>İşletme bilgilerini doğrular ve kaydeder; ilk kayıtta kurulum
    /// tamamlanma zamanı işaretlenir.</summary>
    public async Task<Result<BusinessProfileDto>> SaveAsync(string? name, string? address, string? phone,
        string? taxOffice, string? taxNumber, CancellationToken ct = default)
    {
        // Clean turns null, empty or whitespace-only input into null and trims everything else.
        // For example, an address of "   " is stored as null, and " Cafe " is checked and saved as
        // "Cafe".
        string? n = Clean(name), a = Clean(address), p = Clean(phone),
                to = Clean(taxOffice), tn = Clean(taxNumber);
        if (n is null)
            return Result.Failure<BusinessProfileDto>(Error.Unprocessable("İşletme adı zorunludur."));
        if (n.Length > MaxName)
            return Result.Failure<BusinessProfileDto>(Error.Unprocessable($"İşletme adı en fazla {MaxName} karakter olabilir."));
        if (a is not null && a.Length > MaxAddress)
            return Result.Failure<BusinessProfileDto>(Error.Unprocessable($"Adres en fazla {MaxAddress} karakter olabilir."));
        if (p is not null && p.Length > MaxPhone)
            return Result.Failure<BusinessProfileDto>(Error.Unprocessable($"Telefon en fazla {MaxPhone} karakter olabilir."));
        if (to is not null && to.Length > MaxTaxOffice)
            return Result.Failure<BusinessProfileDto>(Error.Unprocessable($"Vergi dairesi en fazla {MaxTaxOffice} karakter olabilir."));
        // The tax number must be exactly 10 or 11 digits, and only ASCII 0-9 count. "1234567890"
        // passes, while "12345-6789" fails because of the dash.
        if (tn is not null && (tn.Length is not (10 or 11) || !tn.All(char.IsAsciiDigit)))
            return Result.Failure<BusinessProfileDto>(Error.Unprocessable("Vergi numarası 10 haneli (TCKN ise 11 haneli) rakamlardan oluşmalıdır."));

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        // Validation failures are returned as Result values before any transaction opens.
        // Exceptions after this point are rolled back and rethrown unchanged.
        try
        {
            // SpecifyKind only tags the clock value as UTC and does not shift it. The same instant
            // stamps creation, update and setup completion.
            var now = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
            var existing = await _profiles.GetAsync(ct).ConfigureAwait(false);
            // An existing row is changed in place. A new row gets an id and creation audit fields,
            // and those are set only on this path.
            var row = existing ?? new BusinessProfileRow
            { Id = Guid.NewGuid(), CreatedAtUtc = now, CreatedBy = _user.UserId };
            bool first = existing is null;
            row.Name = n; row.Address = a; row.Phone = p; row.TaxOffice = to; row.TaxNumber = tn;
            // This sets the completion time on the first save, or on any save of a row that lacks
            // it. Later saves keep the time already stored.
            row.SetupCompletedAtUtc ??= now;
            row.UpdatedAtUtc = now; row.UpdatedBy = _user.UserId;
            if (first) await _profiles.InsertAsync(row, ct).ConfigureAwait(false);
            else await _profiles.UpdateAsync(row, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ToDto(row));
        }
        catch { await _uow.RollbackAsync(ct).ConfigureAwait(false); throw; }
    }

    /// <summary>Fiş başlığı okuması yazıcı yolunu bozmamalı: veritabanı
    /// erişilmezse null döner, çağıran config'e düşer.</summary>
    public async Task<ReceiptBusinessHeader?> GetReceiptHeaderAsync(CancellationToken ct = default)
    {
        // The outer try also covers BeginAsync and the rollback. Any exception from those steps is
        // logged and becomes null, the same result as a missing row.
        try
        {
            await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
            try
            {
                var row = await _profiles.GetAsync(ct).ConfigureAwait(false);
                // Stored values are cleaned again, so whitespace-only fields reach the receipt as
                // null.
                return row is null ? null : new ReceiptBusinessHeader(Clean(row.Name), Clean(row.Address), Clean(row.Phone));
            }
            finally { await _uow.RollbackAsync(ct).ConfigureAwait(false); }
        }
        catch (Exception exc)
        {
            _logger.LogWarning(exc, "İşletme bilgisi okunamadı, config değeri kullanılacak.");
            return null;
        }
    }

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// A missing row maps to all-null fields with the sixth argument true. For a stored row, that
    /// flag is true only while SetupCompletedAtUtc is null. The date is re-tagged as UTC without
    /// conversion.
    /// </summary>
    private static BusinessProfileDto ToDto(BusinessProfileRow? row) => row is null
        ? new BusinessProfileDto(null, null, null, null, null, true, null)
        : new BusinessProfileDto(row.Name, row.Address, row.Phone, row.TaxOffice, row.TaxNumber,
            row.SetupCompletedAtUtc is null, row.SetupCompletedAtUtc is { } d ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null);
}
