/*
 * Imports customers in bulk from semicolon-separated text, as a preview or as a real import.
 * ExecuteAsync parses the content and checks the header row and the row count. It then opens a
 * serializable transaction and loads the existing customers and the IDs of deleted customers. Each
 * row is classified as "error", "existing" or "new", and only new rows are queued for insertion.
 * New customers are inserted and committed only when preview is false and no row failed; in every
 * other case the transaction is rolled back. ImportId, NormalizeName, NormalizePhone and TryMoney
 * supply the deterministic keys and the field checks.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Catalog;
using Pellenex.Domain.Parties;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Parties;

/// <summary>
/// Müşteri listesini CSV dosyasından toplu oluşturur. Önizleme yazmaz.
/// Aynı dosya aynı kayıt kimliklerini oluşturur; silinmiş kayıtları diriltmez.
/// </summary>
public sealed class ImportCustomersCsvService
{
    /// <summary>
    /// The limit is compared with the string's length in UTF-16 characters, not bytes, so it allows
    /// up to 2,097,152 characters.
    /// </summary>
    public const int MaxContentLength = 2 * 1024 * 1024;

    /// <summary>
    /// Splitting on ';' gives the four expected column names, which must match in count and order.
    /// </summary>
    public const string Header = "Müşteri Adı;Telefon;Devir Borcu;Veresiye Limiti";

    /// <summary>
    /// Turkish casing rules apply to header comparison and to name normalization, so "i"
    /// upper-cases to "İ" and not to "I".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private readonly IUnitOfWork _uow;
    private readonly ICustomerRepository _customers;
    private readonly ITenantContext _tenant;
    private readonly ILogger<ImportCustomersCsvService> _logger;

    public ImportCustomersCsvService(
        IUnitOfWork uow,
        ICustomerRepository customers,
        ITenantContext tenant,
        ILogger<ImportCustomersCsvService> logger)
    {
        _uow = uow;
        _customers = customers;
        _tenant = tenant;
        _logger = logger;
    }

    /// <summary>
    /// A preview runs every check and classification exactly like a real import, but it always ends
    /// in a rollback.
    /// </summary>
    public async Task<Result<CustomerImportResult>> ExecuteAsync(string content, bool preview, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(content) || content.Length > MaxContentLength)
        {
            return Result.Failure<CustomerImportResult>(Shared.Errors.Error.Validation("Dosya boş veya 2 MB sınırını aşıyor."));
        }

        CsvDocument document;
        try
        {
            // A FormatException from the parser becomes a validation failure that carries the
            // parser's own message.
            document = CsvParser.Parse(content);
        }
        catch (System.FormatException exception)
        {
            return Result.Failure<CustomerImportResult>(Shared.Errors.Error.Validation(exception.Message));
        }

        // The comparison ignores case under the Turkish culture, so "müşteri adı" is accepted, but
        // any extra, missing or reordered column fails.
        if (!document.Headers.SequenceEqual(Header.Split(';'), StringComparer.Create(Tr, true)))
        {
            return Result.Failure<CustomerImportResult>(Shared.Errors.Error.Validation("Şablon başlıkları ve sırası şöyle olmalı: " + Header));
        }

        // A file that has a valid header but no data rows is rejected, just like one with more
        // than 2000 rows.
        if (document.Rows.Count is > 2000 or 0)
        {
            return Result.Failure<CustomerImportResult>(Shared.Errors.Error.Validation("Dosyada 1 ile 2000 arasında müşteri olmalı."));
        }

        // The snapshot of existing customers, the deleted-ID lookup and the inserts all run inside
        // this one serializable transaction.
        await _uow.BeginAsync(IsolationLevel.Serializable, ct).ConfigureAwait(false);
        try
        {
            IReadOnlyList<Customer> existingCustomers = await _customers.ListAsync(ct).ConfigureAwait(false);
            var existingIds = existingCustomers.Select(c => c.Id).ToHashSet();
            var names = existingCustomers.Select(c => NormalizeName(c.Name)).ToHashSet();
            var phones = existingCustomers.Where(c => !string.IsNullOrWhiteSpace(c.Phone)).Select(c => NormalizePhone(c.Phone!)).ToHashSet();
            Guid[] keys = document.Rows
                .Select(v => ImportId(NormalizeName(v.ElementAtOrDefault(0)?.Trim() ?? ""), NormalizePhone(v.ElementAtOrDefault(1)?.Trim() ?? "")))
                .ToArray();
            HashSet<Guid> deletedIds = (await _customers.ListDeletedIdsAsync(keys, ct).ConfigureAwait(false)).ToHashSet();
            var seenNames = new HashSet<string>();
            var seenPhones = new HashSet<string>();
            var rows = new List<CustomerImportRow>();
            var pending = new List<Customer>();

            for (int r = 0; r < document.Rows.Count; r++)
            {
                IReadOnlyList<string> v = document.Rows[r];
                string name = v.ElementAtOrDefault(0)?.Trim() ?? "";
                string phoneRaw = v.ElementAtOrDefault(1)?.Trim() ?? "";
                string normalized = NormalizeName(name);
                string phoneKey = NormalizePhone(phoneRaw);
                decimal debt = 0m, limit = 0m;
                string? error = null;
                // Checks run in order and the first failure wins. Only a row that passes every
                // earlier check reaches the duplicate check, so an invalid row never reserves a
                // name or phone.
                if (v.Count != 4)
                {
                    error = "Tam olarak 4 sütun olmalı; ayraç noktalı virgüldür (;).";
                }
                else if (name.Length is 0 or > 200)
                {
                    error = "Müşteri adı 1-200 karakter olmalı.";
                }
                else if (phoneRaw.Length > 40 || (phoneRaw.Length > 0 && (phoneKey.Length is < 7 or > 15 || !Regex.IsMatch(phoneRaw, "^[0-9+()\\s-]+$"))))
                {
                    error = "Telefon 7-15 rakam içermeli; baştaki sıfırı koruyun.";
                }
                else if (!TryMoney(v[2], out debt))
                {
                    error = "Devir borcu geçersiz; binlik ayırıcı kullanmayın (ör. 1250,50).";
                }
                else if (!TryMoney(v[3], out limit) || limit < 0m)
                {
                    error = "Limit sıfır veya pozitif olmalı (0 = limitsiz).";
                }
                else if (!seenNames.Add(normalized) || (phoneKey.Length > 0 && !seenPhones.Add(phoneKey)))
                {
                    error = "Dosyada aynı ad veya telefon birden fazla kez bulunuyor.";
                }

                Guid id = ImportId(normalized, phoneKey);
                // Only valid rows are matched against deleted IDs. A deleted match is reported as
                // existing, so it is never inserted again.
                bool deleted = error is null && deletedIds.Contains(id);
                // A row counts as existing if its ID matches, if its normalized name equals any
                // current customer's name, or if its non-empty phone key matches a current phone.
                string status = error is not null
                    ? "error"
                    : deleted || existingIds.Contains(id) || names.Contains(normalized) || phoneKey.Length > 0 && phones.Contains(phoneKey)
                        ? "existing"
                        : "new";
                rows.Add(new CustomerImportRow(
                    r + 2,
                    name,
                    phoneRaw.Length == 0 ? null : phoneRaw,
                    debt,
                    limit,
                    status,
                    error ?? (deleted ? "Bu müşteri daha önce silinmiş; tekrar aktarılmaz." : status == "existing" ? "Mevcut müşteri; bilgileri ve bakiyesi değiştirilmez." : "Yeni müşteri olarak aktarılacak.")));
                if (status == "new")
                {
                    pending.Add(new Customer
                    {
                        Id = id, Name = name, Phone = phoneRaw.Length == 0 ? null : phoneRaw, Balance = debt, CreditLimit = limit, Currency = "TRY", IsActive = true, OnAccountAllowed = true,
                    });
                }
            }

            int failed = rows.Count(r => r.Status == "error");
            // The import is all-or-nothing: a single error row blocks every insert, even for valid
            // new rows.
            bool committed = !preview && failed == 0;
            if (committed)
            {
                foreach (Customer customer in pending)
                {
                    await _customers.InsertAsync(customer, ct).ConfigureAwait(false);
                }

                await _uow.CommitAsync(ct).ConfigureAwait(false);
            }
            else
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
            }

            // The new count and the opening-balance sum of pending rows are reported in previews
            // too, while the imported count is zero unless the import was committed.
            return Result.Success(new CustomerImportResult(
                rows.Count,
                pending.Count,
                rows.Count(r => r.Status == "existing"),
                failed,
                committed ? pending.Count : 0,
                pending.Sum(c => c.Balance),
                committed,
                rows));
        }
        catch (System.Exception exception)
        {
            // CancellationToken.None lets the rollback run even when ct has already been
            // cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(exception, "Müşteri aktarımı tamamlanamadı; işlem geri alındı.");
            return Result.Failure<CustomerImportResult>(Shared.Errors.Error.Unexpected("Aktarım tamamlanamadı. Hiçbir satır kaydedilmedi; önizleyip tekrar deneyin."));
        }
    }

    /// <summary>
    /// The ID is scoped to the tenant and deterministic: the SHA-256 of a fixed prefix, the tenant
    /// ID, the name and the phone, joined by newlines. The first 16 bytes become the Guid, so the
    /// same name and phone always give the same ID within a tenant.
    /// </summary>
    private Guid ImportId(string name, string phone)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes($"Pellenex.CustomerImport.v1\n{_tenant.TenantId}\n{name}\n{phone}"));
        return new Guid(hash.AsSpan(0, 16));
    }

    /// <summary>
    /// Trims the name, collapses runs of whitespace and upper-cases it with Turkish rules. For
    /// example, "  ali   veli " becomes "ALİ VELİ".
    /// </summary>
    private static string NormalizeName(string name) =>
        Regex.Replace(name.Trim(), "\\s+", " ").ToUpper(Tr);

    /// <summary>
    /// Keeps only ASCII digits and strips one prefix by length. "0090 532 123 45 67" has 14 digits
    /// and becomes "5321234567"; "+90 532 123 45 67" has 12 digits and gives the same result; "0532
    /// 123 45 67" has 11 digits and also gives "5321234567". Any other length is returned
    /// unchanged.
    /// </summary>
    private static string NormalizePhone(string phone)
    {
        string digits = new(phone.Where(char.IsAsciiDigit).ToArray());
        if (digits.StartsWith("0090") && digits.Length == 14)
        {
            digits = digits[4..];
        }
        else if (digits.StartsWith("90") && digits.Length == 12)
        {
            digits = digits[2..];
        }
        else if (digits.StartsWith('0') && digits.Length == 11)
        {
            digits = digits[1..];
        }

        return digits;
    }

    /// <summary>
    /// Blank text counts as success with value 0. Otherwise it accepts an optional minus sign,
    /// digits, and an optional comma or dot followed by one or two decimals, so "1250,50" parses to
    /// 1250.50 while "1.250,50" is rejected.
    /// </summary>
    private static bool TryMoney(string text, out decimal value)
    {
        text = text.Trim();
        value = 0m;
        if (text.Length == 0)
        {
            return true;
        }

        if (!Regex.IsMatch(text, "^-?[0-9]+([,.][0-9]{1,2})?$") ||
            !decimal.TryParse(text.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
        {
            return false;
        }

        // Caps the parsed value at ±99,999,999,999,999.99.
        decimal scan = value;
        return scan is >= -99_999_999_999_999.99m and <= 99_999_999_999_999.99m;
    }
}
