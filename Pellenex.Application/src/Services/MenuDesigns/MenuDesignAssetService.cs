/*
 * Manages per-design images, shared fonts and named JSON themes for menu designs, storing them
 * through a repository inside a unit of work. Each public method first checks its input without
 * touching the database, then opens a ReadCommitted transaction. Read methods always roll back in
 * a finally block, since they change nothing. Write methods commit only after the repository call
 * succeeds, and roll back through FailAsync or their catch block on a rule failure or an
 * exception. Failures come back as Result values rather than exceptions, and listed or inserted
 * rows are mapped to DTOs before they leave.
 */
using System.Data;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared;
using Pellenex.Shared.Results;
using Errors = Pellenex.Shared.Errors;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.MenuDesigns;

/// <summary>Menü Designer'ın görsel ve tema varlıklarının yönetimi.</summary>
public sealed class MenuDesignAssetService
{
    /// <summary>Bir görselin en büyük boyutu.</summary>
    public const int MaxImageBytes = 2 * 1024 * 1024;

    /// <summary>Bir tasarımdaki en çok görsel sayısı.</summary>
    public const int MaxImagesPerDesign = 8;

    /// <summary>Bir yazı tipinin en büyük boyutu.</summary>
    public const int MaxFontBytes = 1024 * 1024;

    /// <summary>En çok yazı tipi sayısı.</summary>
    public const int MaxFonts = 4;

    /// <summary>En çok tema sayısı.</summary>
    public const int MaxThemes = 30;

    /// <summary>Bir temanın en büyük boyutu.</summary>
    public const int MaxThemeBytes = 64 * 1024;

    /// <summary>
    /// Name limits count characters after trimming; an image with a blank name gets the default
    /// label instead, while fonts and themes must have a name.
    /// </summary>
    public const int MaxImageNameLength = 80;
    public const int MaxFontNameLength = 60;
    public const int MaxThemeNameLength = 60;

    /// <summary>
    /// Holds the transaction each public method opens; each path through a public method ends in a
    /// commit or a rollback.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly IMenuDesignRepository _designs;
    private readonly IMenuDesignAssetRepository _assets;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<MenuDesignAssetService> _logger;

    public MenuDesignAssetService(
        IUnitOfWork uow,
        IMenuDesignRepository designs,
        IMenuDesignAssetRepository assets,
        IPosSession session,
        IClock clock,
        ILogger<MenuDesignAssetService> logger)
    {
        _uow = uow;
        _designs = designs;
        _assets = assets;
        _session = session;
        _clock = clock;
        _logger = logger;
    }

    // ---------- okuma ----------

    public async Task<Result<IReadOnlyList<MenuDesignAssetDto>>> ListImagesAsync(Guid designId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            // Checks the design first, so an unknown id gives not_found instead of an empty list.
            if (await _designs.GetAsync(designId, ct).ConfigureAwait(false) is null)
                return Result.Failure<IReadOnlyList<MenuDesignAssetDto>>(DesignNotFound());

            var rows = await _assets.ListAsync("image", designId, ct).ConfigureAwait(false);
            return Result.Success<IReadOnlyList<MenuDesignAssetDto>>(rows.Select(ToDto).ToList());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task<Result<IReadOnlyList<MenuDesignAssetDto>>> ListFontsAsync(CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            // Fonts belong to no design, so they are listed with a null design id.
            var rows = await _assets.ListAsync("font", null, ct).ConfigureAwait(false);
            return Result.Success<IReadOnlyList<MenuDesignAssetDto>>(rows.Select(ToDto).ToList());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    // ---------- görsel: ekle ----------

    public async Task<Result<MenuDesignAssetDto>> AddImageAsync(
        Guid designId, string name, byte[] data, string? contentType, CancellationToken ct = default)
    {
        // Size and type checks run before the transaction, so bad uploads never reach the
        // database; the limit is 2 × 1024 × 1024 = 2,097,152 bytes.
        if (data.Length == 0)
            return Result.Failure<MenuDesignAssetDto>(Errors.Error.Validation("Görsel dosyası boş olamaz."));
        if (data.Length > MaxImageBytes)
            return Result.Failure<MenuDesignAssetDto>(Errors.Error.Validation("Görsel en fazla 2 MB olabilir."));

        // Keeps only the media type before any parameters, trimmed and lower-cased, so "Image/PNG;
        // q=1" becomes "image/png"; a null content type stays null and fails the next check.
        var type = contentType?.Split(';')[0].Trim().ToLowerInvariant();
        if (type != "image/png" && type != "image/jpeg")
            return Result.Failure<MenuDesignAssetDto>(Errors.Error.Validation("Görsel yalnız PNG ya da JPEG olabilir."));

        // Compares the leading bytes with the signature of each accepted format; the length guards
        // keep the indexing in range for files shorter than a signature.
        bool isPng = data.Length >= 4 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
        bool isJpeg = data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;

        // Rejects a file whose bytes do not match its declared type, so a JPEG sent as image/png
        // fails here.
        if (type == "image/png" && !isPng || type == "image/jpeg" && !isJpeg)
            return Result.Failure<MenuDesignAssetDto>(Errors.Error.Validation("Görsel dosyası bildirilen türle uyuşmuyor."));

        // A null or blank name falls back to the default label; otherwise the trimmed name is
        // checked against the 80-character limit.
        var label = string.IsNullOrWhiteSpace(name) ? "Görsel" : name.Trim();
        if (label.Length > MaxImageNameLength)
            return Result.Failure<MenuDesignAssetDto>(Errors.Error.Validation($"Görsel adı en fazla {MaxImageNameLength} karakter olabilir."));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            if (await _designs.GetAsync(designId, ct).ConfigureAwait(false) is null)
                return await FailAsync<MenuDesignAssetDto>(DesignNotFound(), ct);

            // The limit counts images already stored for this design: with 8 present, a ninth
            // upload fails and the transaction is rolled back.
            if (await _assets.CountAsync("image", designId, ct).ConfigureAwait(false) >= MaxImagesPerDesign)
                return await FailAsync<MenuDesignAssetDto>(
                    Errors.Error.Validation($"Bir tasarımda en fazla {MaxImagesPerDesign} görsel olabilir."), ct);

            // ContentType stores the normalized type, which the earlier check proved non-null.
            var row = new MenuDesignAssetRow
            {
                Id = Guid.NewGuid(),
                DesignId = designId,
                Kind = "image",
                Name = label,
                ContentType = type!,
            };

            // The file bytes are passed to the repository beside the row, stamped with the session
            // user and the clock's UTC time.
            await _assets.InsertAsync(row, data, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            return Result.Success<MenuDesignAssetDto>(ToDto(row));
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by the commit, is logged with the design id and
            // reported as a generic error after rollback.
            _logger.LogError(ex, "{Id} menü tasarımına görsel eklenemedi", designId);
            return await FailAsync<MenuDesignAssetDto>(Errors.Error.UnexpectedGeneric(), ct);
        }
    }

    // ---------- yazı tipi: ekle ----------

    /// <summary>Yazı tipi ekler; tasarıma bağlı değildir.</summary>
    public async Task<Result<MenuDesignAssetDto>> AddFontAsync(
        string name, byte[] data, string? contentType, CancellationToken ct = default)
    {
        // Unlike images, a null or blank font name is an error rather than a default.
        var label = name?.Trim() ?? "";
        if (label.Length == 0)
            return Result.Failure<MenuDesignAssetDto>(Errors.Error.Validation("Yazı tipi adı boş olamaz."));
        if (label.Length > MaxFontNameLength)
            return Result.Failure<MenuDesignAssetDto>(Errors.Error.Validation($"Yazı tipi adı en fazla {MaxFontNameLength} karakter olabilir."));

        if (data.Length == 0)
            return Result.Failure<MenuDesignAssetDto>(Errors.Error.Validation("Yazı tipi dosyası boş olamaz."));
        // 1 MB here means 1,048,576 bytes.
        if (data.Length > MaxFontBytes)
            return Result.Failure<MenuDesignAssetDto>(Errors.Error.Validation("Yazı tipi en fazla 1 MB olabilir."));

        // The inspector returns a content type on success, or a null type with an optional reason;
        // the reason becomes the validation message, with a generic one when it is null.
        var (type, reason) = MenuFontInspector.Inspect(data, contentType);

        if (type is null)
            return Result.Failure<MenuDesignAssetDto>(Errors.Error.Validation(reason ?? "Yazı tipi geçersiz."));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            // The four-font limit is global because fonts carry no design id.
            if (await _assets.CountAsync("font", null, ct).ConfigureAwait(false) >= MaxFonts)
                return await FailAsync<MenuDesignAssetDto>(
                    Errors.Error.Validation($"En fazla {MaxFonts} yazı tipi yüklenebilir."), ct);

            var row = new MenuDesignAssetRow
            {
                Id = Guid.NewGuid(),
                DesignId = null,
                Kind = "font",
                Name = label,
                ContentType = type,
            };

            await _assets.InsertAsync(row, data, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            return Result.Success<MenuDesignAssetDto>(ToDto(row));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Yazı tipi eklenemedi");
            return await FailAsync<MenuDesignAssetDto>(Errors.Error.UnexpectedGeneric(), ct);
        }
    }

    // ---------- tümü: oku / sil ----------

    public async Task<Result<MenuDesignAssetData>> GetDataAsync(Guid assetId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            // The repository returns null for an unknown id, which maps to not_found; the asset
            // data is passed through as-is, with no DTO mapping.
            var result = await _assets.GetDataAsync(assetId, ct).ConfigureAwait(false);

            return result is null
                ? Result.Failure<MenuDesignAssetData>(AssetNotFound())
                : Result.Success<MenuDesignAssetData>(result);
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task<Result> DeleteAsync(Guid assetId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            // The repository reports whether a row was deleted; false means the id was unknown, so
            // the transaction is rolled back and not_found returned.
            if (!await _assets.DeleteAsync(assetId, ct).ConfigureAwait(false))
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure(AssetNotFound());
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Id} menü varlığı silinemedi", assetId);
            // Rolls back with CancellationToken.None, so the transaction is still released when
            // the exception came from a cancelled ct.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure(Errors.Error.UnexpectedGeneric());
        }
    }

    // ---------- temalar ----------

    public async Task<Result<IReadOnlyList<MenuDesignThemeDto>>> ListThemesAsync(CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            var rows = await _assets.ListThemesAsync(ct).ConfigureAwait(false);
            return Result.Success<IReadOnlyList<MenuDesignThemeDto>>(rows.Select(ToDto).ToList());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task<Result<MenuDesignThemeDto>> UpsertThemeAsync(
        string name, JsonElement? theme, CancellationToken ct = default)
    {
        var label = name?.Trim() ?? "";
        if (label.Length == 0)
            return Result.Failure<MenuDesignThemeDto>(Errors.Error.Validation("Tema adı boş olamaz."));
        if (label.Length > MaxThemeNameLength)
            return Result.Failure<MenuDesignThemeDto>(Errors.Error.Validation($"Tema adı en fazla {MaxThemeNameLength} karakter olabilir."));

        // A null theme, or any JSON value other than an object, such as an array or a string, is
        // rejected.
        if (theme is not { ValueKind: JsonValueKind.Object })
            return Result.Failure<MenuDesignThemeDto>(Errors.Error.Validation("Tema bir JSON nesnesi olmalıdır."));

        var json = theme.Value.GetRawText();
        // The limit counts UTF-8 bytes, not characters: 65,536 bytes, where a character such as ç
        // takes two.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxThemeBytes)
            return Result.Failure<MenuDesignThemeDto>(Errors.Error.Validation("Tema en fazla 64 KB olabilir."));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            // The theme count matters only when the name is new: with 30 themes stored, saving
            // under an existing name passes this check, while a new name fails.
            if (!await _assets.ThemeExistsAsync(label, ct).ConfigureAwait(false)
                && await _assets.CountThemesAsync(ct).ConfigureAwait(false) >= MaxThemes)
                return await FailAsync<MenuDesignThemeDto>(
                    Errors.Error.Validation($"En fazla {MaxThemes} tema kaydedilebilir."), ct);

            // The DTO is built from the row the repository returns, not from the input.
            var row = await _assets.UpsertThemeAsync(label, json, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            return Result.Success<MenuDesignThemeDto>(ToDto(row));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Menü teması kaydedilemedi");
            return await FailAsync<MenuDesignThemeDto>(Errors.Error.UnexpectedGeneric(), ct);
        }
    }

    public async Task<Result> DeleteThemeAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            if (!await _assets.DeleteThemeAsync(id, ct).ConfigureAwait(false))
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                // Themes are deleted by id, while they are saved by name.
                return Result.Failure(new Errors.Error("not_found", "Tema bulunamadı.", null));
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Id} menü teması silinemedi", id);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure(Errors.Error.UnexpectedGeneric());
        }
    }

    // ---------- ortak ----------

    private static Errors.Error DesignNotFound() => new("not_found", "Menü tasarımı bulunamadı.", null);
    private static Errors.Error AssetNotFound() => new("not_found", "Dosya bulunamadı.", null);
    /// <summary>
    /// SpecifyKind only marks the stored timestamp as UTC, without converting its value.
    /// </summary>
    private static MenuDesignAssetDto ToDto(MenuDesignAssetRow r) => new(r.Id, r.DesignId, r.Kind, r.Name, r.ContentType, r.SizeBytes, DateTime.SpecifyKind(r.CreatedAtUtc, DateTimeKind.Utc));

    private static MenuDesignThemeDto ToDto(MenuDesignThemeRow r)
    {
        // The parsed document is disposed on return, so the root element is cloned to stay usable
        // in the DTO; malformed stored JSON throws JsonException here, which propagates to the
        // caller.
        using var doc = JsonDocument.Parse(r.ThemeJson);
        return new(r.Id, r.Name, doc.RootElement.Clone(), DateTime.SpecifyKind(r.UpdatedAtUtc, DateTimeKind.Utc));
    }

    /// <summary>
    /// Rolls back the open transaction before returning the failure, so a rule failure inside a
    /// write leaves nothing behind.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Errors.Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }
}
