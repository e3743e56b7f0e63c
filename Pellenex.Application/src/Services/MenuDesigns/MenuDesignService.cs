/*
 * Stores and serves menu designs and their logos, each public call running in its own
 * ReadCommitted unit of work on `_uow`. Read calls always roll back in `finally`, since they
 * change nothing. Write calls validate their input before opening the transaction, commit on
 * success, and roll back through `FailAsync` on every failure path. Logo upload and removal share
 * `ChangeLogoAsync`, which writes and then re-reads the row, so the returned DTO carries the logo
 * flags and row version as stored. `ToDto` reparses the stored document text, so every returned
 * document is the saved JSON and not the caller's input.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.MenuDesigns;

/// <summary>Menü tasarımları (baskı ve tahta türleri).</summary>
/// <remarks>Tasarım belgesi sunucuda <i>yorumlanmaz</i>; burada yalnız nesne olduğu ve boyutu
/// denetlenir, sonra saklanır.</remarks>
public sealed class MenuDesignService
{
    /// <summary>Tasarım adının uzunluk üst sınırı.</summary>
    public const int MaxNameLength = 80;
    /// <summary>Tasarım belgesinin en fazla JSON uzunluğu (bayt).</summary>
    public const int MaxDocumentBytes = 512 * 1024;
    /// <summary>Yüklenen logonun en fazla uzunluğu (bayt).</summary>
    public const int MaxLogoBytes = 1024 * 1024;

    private readonly IUnitOfWork _uow;
    private readonly IMenuDesignRepository _designs;
    private readonly IMenuDesignAssetRepository _assets;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<MenuDesignService> _logger;

    /// <summary>Yeni bir örnek oluşturur.</summary>
    public MenuDesignService(IUnitOfWork uow, IMenuDesignRepository designs,
                             IMenuDesignAssetRepository assets,
                             IPosSession session, IClock clock,
                             ILogger<MenuDesignService> logger)
    {
        _uow = uow;
        _designs = designs;
        _assets = assets;
        _session = session;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Tasarımların özet listesi.</summary>
    public async Task<Result<IReadOnlyList<MenuDesignSummaryDto>>> ListAsync(CancellationToken ct = default)
    {
        // The read-only transaction is never committed; the `finally` rollback closes it both on
        // success and when the repository throws.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var rows = await _designs.ListAsync(ct).ConfigureAwait(false);
            return Result.Success<IReadOnlyList<MenuDesignSummaryDto>>(rows.Select(r => new MenuDesignSummaryDto(
                r.Id, r.Name, r.Kind, r.HasLogo, r.RowVersion, Utc(r.UpdatedAtUtc))).ToList());
        }
        finally { await _uow.RollbackAsync(ct).ConfigureAwait(false); }
    }

    /// <summary>Tasarımı belgesiyle birlikte döndürür.</summary>
    public async Task<Result<MenuDesignDetailDto>> GetAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var row = await _designs.GetAsync(id, ct).ConfigureAwait(false);
            return row is null ? Result.Failure<MenuDesignDetailDto>(NotFound()) : Result.Success(ToDto(row));
        }
        finally { await _uow.RollbackAsync(ct).ConfigureAwait(false); }
    }

    /// <summary>Yeni tasarım oluşturur. Belgenin yalnız nesne olduğu ve boyutu denetlenir.</summary>
    public async Task<Result<MenuDesignDetailDto>> CreateAsync(string name, string kind, JsonElement? document,
                                                              CancellationToken ct = default)
    {
        var invalid = Validate(name, kind, document);
        if (invalid is not null) return Result.Failure<MenuDesignDetailDto>(invalid);

        // The time is read once, so a new row has `CreatedAtUtc` equal to `UpdatedAtUtc`.
        var now = _clock.UtcNow;
        // `Validate` has already ruled out a null name and a null document, so `Trim` and the `!`
        // below cannot fail here.
        var row = new MenuDesignRow
        {
            Id = Guid.NewGuid(),
            // Tasarımlar şube başınadır: oluşturan kişinin şubesi yazılır.
            BranchId = _session.BranchId,
            Name = name.Trim(),
            Kind = kind,
            DocumentJson = document!.Value.GetRawText(),
            CreatedAtUtc = now, CreatedBy = _session.UserId,
            UpdatedAtUtc = now, UpdatedBy = _session.UserId,
        };
        // The transaction opens only after validation and row building, so invalid input never
        // starts one.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            await _designs.InsertAsync(row, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ToDto(row));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Menü tasarımı oluşturulamadı");
            // `FailAsync` rolls back the open transaction before returning the generic error; the
            // exception itself goes only to the log.
            return await FailAsync<MenuDesignDetailDto>(Error.UnexpectedGeneric(), ct);
        }
    }

    /// <summary>
    /// Tasarımın adını, türünü ve belgesini günceller.
    /// İki yerden aynı anda düzenlenince birinin değişikliğini öbürü sessizce ezmesin diye
    /// <c>expectedRowVersion</c> verilirse değer değişmiş mi denetlenir; uyumsuzlukta
    /// <c>Conflict</c> — istemci yeniden yükleyip tekrar dener.
    /// </summary>
    public async Task<Result<MenuDesignDetailDto>> UpdateAsync(Guid id, string name, string kind, JsonElement? document,
                                                              long? expectedRowVersion, CancellationToken ct = default)
    {
        var invalid = Validate(name, kind, document);
        if (invalid is not null) return Result.Failure<MenuDesignDetailDto>(invalid);

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var row = await _designs.GetAsync(id, ct).ConfigureAwait(false);
            if (row is null) return await FailAsync<MenuDesignDetailDto>(NotFound(), ct);
            // A null `expectedRowVersion` skips the check and overwrites unconditionally. For
            // example, a client that loaded version 5 while another save moved the row to 6 sends
            // 5, and gets `Conflict` with nothing written.
            if (expectedRowVersion is { } expected && expected != row.RowVersion)
            {
                return await FailAsync<MenuDesignDetailDto>(Error.Conflict(
                    "Tasarım başka bir yerde değiştirilmiş; yenileyip tekrar deneyin."), ct);
            }

            row.Name = name.Trim();
            row.Kind = kind;
            row.DocumentJson = document!.Value.GetRawText();
            row.UpdatedAtUtc = _clock.UtcNow;
            row.UpdatedBy = _session.UserId;
            // A false result from the repository is reported as `NotFound`, with the transaction
            // rolled back, even though the row was read just above.
            if (!await _designs.UpdateAsync(row, ct).ConfigureAwait(false))
                return await FailAsync<MenuDesignDetailDto>(NotFound(), ct);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // The DTO is built from the in-memory row, so its `RowVersion` is the value read
            // before the update.
            return Result.Success(ToDto(row));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Id} menü tasarımı güncellenemedi", id);
            return await FailAsync<MenuDesignDetailDto>(Error.UnexpectedGeneric(), ct);
        }
    }

    /// <summary>Tasarımı ve ona bağlı tüm varlıkları siler.</summary>
    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The user id and time are passed to the repository along with the id; a false result
            // means no design was deleted.
            if (!await _designs.DeleteAsync(id, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false))
            {
                // This path returns outside any `finally`, so it must roll back explicitly before
                // leaving.
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure(NotFound());
            }
            // Varlıklar sahipsiz kalmasın.
            await _assets.DeleteByDesignAsync(id, ct).ConfigureAwait(false);
            // The design and its assets are removed in one commit, so neither deletion persists
            // without the other.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Id} menü tasarımı silinemedi", id);
            // `CancellationToken.None` lets the rollback run even when `ct` is what cancelled the
            // work.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure(Error.UnexpectedGeneric());
        }
    }

    // ---- Logo ---------------------------------------------------------------------------------

    /// <summary>Logonun ikilik verisi ve tipi; yoksa hata.</summary>
    public async Task<Result<MenuDesignLogo>> GetLogoAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var logo = await _designs.GetLogoAsync(id, ct).ConfigureAwait(false);
            return logo is null
                ? Result.Failure<MenuDesignLogo>(new Error("not_found", "Logo bulunamadı."))
                : Result.Success(logo);
        }
        finally { await _uow.RollbackAsync(ct).ConfigureAwait(false); }
    }

    /// <summary>Logoyu yükler ya da değiştirir.</summary>
    /// <remarks>Yalnız PNG ve JPEG kabul edilir ve dosya imzası kontrol edilir — <c>ContentType</c>
    /// istemciden gelir, yanıltıcı olabilir.</remarks>
    public async Task<Result<MenuDesignDetailDto>> SetLogoAsync(Guid id, byte[] data, string? contentType,
                                                                CancellationToken ct = default)
    {
        if (data.Length == 0)
            return Result.Failure<MenuDesignDetailDto>(Error.Validation("Logo dosyası boş olamaz."));
        if (data.Length > MaxLogoBytes)
            return Result.Failure<MenuDesignDetailDto>(Error.Validation("Logo en fazla 1 MB olabilir."));

        // The content type is normalised before it is compared, so `"Image/PNG; x=1"` becomes
        // `"image/png"`. A null content type stays null and is rejected by the next check.
        var type = contentType?.Split(';')[0].Trim().ToLowerInvariant();
        // The first bytes are compared with the PNG and JPEG file signatures; the length guards
        // keep short arrays from being indexed past their end.
        bool isPng = data.Length >= 4 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
        bool isJpeg = data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;
        if (type is not ("image/png" or "image/jpeg"))
            return Result.Failure<MenuDesignDetailDto>(Error.Validation("Logo yalnız PNG ya da JPEG olabilir."));
        // Both the declared type and the bytes must agree, so a real PNG declared as `image/jpeg`
        // is rejected.
        if ((type == "image/png" && !isPng) || (type == "image/jpeg" && !isJpeg))
            return Result.Failure<MenuDesignDetailDto>(Error.Validation("Logo dosyası bildirilen türle uyuşmuyor."));

        // The normalised type, not the raw header, is what gets stored.
        return await ChangeLogoAsync(id, data, type, ct).ConfigureAwait(false);
    }

    /// <summary>Logoyu kaldırır.</summary>
    public Task<Result<MenuDesignDetailDto>> RemoveLogoAsync(Guid id, CancellationToken ct = default)
        => ChangeLogoAsync(id, null, null, ct);

    /// <summary>
    /// Removal reaches this method with null data and a null type.
    /// </summary>
    private async Task<Result<MenuDesignDetailDto>> ChangeLogoAsync(
        Guid id, byte[]? data, string? type, CancellationToken ct)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // A false result means no design matched the id, and the method returns `NotFound`.
            if (!await _designs.SetLogoAsync(id, data, type, _session.UserId, _clock.UtcNow, ct)
                     .ConfigureAwait(false))
            {
                return await FailAsync<MenuDesignDetailDto>(NotFound(), ct);
            }
            // The row is re-read inside the same transaction, so the DTO reflects `HasLogo`,
            // `LogoContentType` and `RowVersion` as the repository wrote them.
            var row = await _designs.GetAsync(id, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // If the re-read finds nothing, the logo change is already committed but the caller
            // still receives `NotFound`.
            return row is null ? Result.Failure<MenuDesignDetailDto>(NotFound()) : Result.Success(ToDto(row));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Id} menü tasarımı logosu değiştirilemedi", id);
            return await FailAsync<MenuDesignDetailDto>(Error.UnexpectedGeneric(), ct);
        }
    }

    // ---- Yardımcılar ---------------------------------------------------------------------------

    /// <summary>Tasarım alanlarını doğrular. Belge NESNE olmalı ve üst sınırı aşmamalı.</summary>
    private static Error? Validate(string name, string kind, JsonElement? document)
    {
        // A null name becomes empty and fails the emptiness rule instead of throwing. Both length
        // rules apply to the trimmed text, so 81 characters plus surrounding spaces is rejected.
        var trimmed = name?.Trim() ?? "";
        if (trimmed.Length == 0) return Error.Validation("Tasarım adı boş olamaz.");
        if (trimmed.Length > MaxNameLength)
            return Error.Validation($"Tasarım adı en fazla {MaxNameLength} karakter olabilir.");
        // The kind comparison is exact and case-sensitive, so `"Print"` fails.
        if (kind != "print" && kind != "board")
            return Error.Validation("Tasarım türü 'print' ya da 'board' olmalıdır.");
        // A missing document, an array, a string or any other non-object JSON value fails here.
        if (document is not { ValueKind: JsonValueKind.Object })
            return Error.Validation("Tasarım belgesi bir JSON nesnesi olmalıdır.");
        // The limit counts UTF-8 bytes of the raw text, not characters, so each `ğ` counts as two
        // toward the 524288-byte cap.
        if (System.Text.Encoding.UTF8.GetByteCount(document.Value.GetRawText()) > MaxDocumentBytes)
            return Error.Validation("Tasarım belgesi en fazla 512 KB olabilir.");
        return null;
    }

    private static Error NotFound() => new("not_found", "Menü tasarımı bulunamadı.");

    private static MenuDesignDetailDto ToDto(MenuDesignRow r)
    {
        // The parsed document is disposed on return, so `Clone` is needed to give the DTO an
        // element that stays valid afterwards.
        using var doc = JsonDocument.Parse(r.DocumentJson);
        return new MenuDesignDetailDto(r.Id, r.Name, r.Kind, doc.RootElement.Clone(),
                                       r.HasLogo, r.LogoContentType, r.RowVersion, Utc(r.UpdatedAtUtc));
    }

    /// <summary>
    /// `SpecifyKind` only relabels the value as UTC; it does not shift the clock time.
    /// </summary>
    private static DateTime Utc(DateTime d) => DateTime.SpecifyKind(d, DateTimeKind.Utc);

    /// <summary>
    /// This is used only while a transaction is open: it rolls back first, then wraps the error.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }
}
