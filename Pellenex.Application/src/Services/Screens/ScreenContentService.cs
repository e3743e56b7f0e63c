/*
 * Manages content for in-store screens and the per-screen playlists that schedule it. Content
 * comes from three sources: uploaded PNG, JPEG or MP4 files stored as approved, AI design specs
 * checked against existing products and stored as drafts, and links to existing menu designs.
 * Playlist rows point a content item at one target with a duration, optional date and time windows
 * and a sort position. Each public method checks its input first and then opens a unit of work.
 * Read-only methods roll it back in a finally block, while writers commit on success and roll back
 * through FailAsync or their catch block.
 */
using System.Data;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Ai;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Screens;

/// <summary>Ekran içerikleri: medya yüklemeleri, onaylı AI tasarımları, pano bağlantıları ve yayın sırası.</summary>
public sealed class ScreenContentService
{
    /// <summary>Yayınlanabilen ekranlar.</summary>
    public static readonly string[] Targets = ["customer_display", "tv", "kiosk"];

    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes; an image of exactly that size is accepted, and one byte
    /// more is rejected.
    /// </summary>
    public const int MaxImageBytes = 5 * 1024 * 1024;
    /// <summary>
    /// 25 * 1024 * 1024 = 26,214,400 bytes, checked the same inclusive way for MP4 uploads.
    /// </summary>
    public const int MaxVideoBytes = 25 * 1024 * 1024;
    /// <summary>
    /// Counted per kind, so images, videos and AI designs each get their own cap; a new item is
    /// refused once the count for its kind already reaches 100.
    /// </summary>
    public const int MaxContents = 100;
    /// <summary>
    /// Caps the rows per target when adding, and also bounds the id list that ReorderAsync accepts.
    /// </summary>
    public const int MaxItemsPerTarget = 50;
    /// <summary>
    /// Applies after trimming and after any fallback name is chosen, so a default name also has to
    /// fit.
    /// </summary>
    public const int MaxNameLength = 80;

    private readonly IUnitOfWork _uow;
    private readonly IScreenContentRepository _repo;
    private readonly IMenuDesignRepository _designs;
    private readonly IProductRepository _products;
    /// <summary>
    /// Supplies the UserId that every insert, update and delete passes to the repository.
    /// </summary>
    private readonly IPosSession _session;
    /// <summary>
    /// The single time source: UTC timestamps for rows and, through LocalNow, the local time used
    /// to decide whether a playlist row is active.
    /// </summary>
    private readonly IClock _clock;
    private readonly ILogger<ScreenContentService> _logger;

    public ScreenContentService(
        IUnitOfWork uow, IScreenContentRepository repo, IMenuDesignRepository designs,
        IProductRepository products, IPosSession session, IClock clock, ILogger<ScreenContentService> logger)
    { _uow = uow; _repo = repo; _designs = designs; _products = products; _session = session; _clock = clock; _logger = logger; }

    /// <summary>
    /// Returns the repository's content list as DTOs; the transaction is only read through and is
    /// rolled back in the finally block.
    /// </summary>
    public async Task<Result<IReadOnlyList<ScreenContentDto>>> ListAsync(CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try { return Result.Success<IReadOnlyList<ScreenContentDto>>((await _repo.ListContentsAsync(ct).ConfigureAwait(false)).Select(ToDto).ToList()); }
        finally { await _uow.RollbackAsync(ct).ConfigureAwait(false); }
    }

    /// <summary>
    /// Stores an AI-generated screen design as a draft, which must be approved through UpdateAsync
    /// before AddItemAsync will put it in a playlist. Name, spec shape and prompt length are
    /// checked before any transaction opens, so those failures need no rollback.
    /// </summary>
    public async Task<Result<ScreenContentDto>> CreateAiAsync(string? name, string? prompt, JsonElement? spec, CancellationToken ct = default)
    {
        // A blank or missing name becomes the default label, and a trimmed name longer than
        // MaxNameLength yields null, so the request fails.
        var n = Name(name, "AI tasarım");
        if (n is null)
            return Result.Failure<ScreenContentDto>(Error.Validation($"Ad en fazla {MaxNameLength} karakter olabilir."));
        // The pattern also rejects a null spec, so spec.Value can be read after this check.
        if (spec is not { ValueKind: JsonValueKind.Object })
            return Result.Failure<ScreenContentDto>(Error.Validation("Tasarım belgesi gerekli."));
        // A null prompt counts as length 0; 1000 characters pass and 1001 fail, measured before
        // trimming.
        if ((prompt?.Length ?? 0) > 1000)
            return Result.Failure<ScreenContentDto>(Error.Validation("İstem metni çok uzun."));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Ürün başvuruları gerçekte bulunan ürünlerle sınırlanır.
            var ids = spec.Value.TryGetProperty("productIds", out var idsEl) && idsEl.ValueKind == JsonValueKind.Array
                ? idsEl.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String && Guid.TryParse(e.GetString(), out _))
                       .Select(e => Guid.Parse(e.GetString()!)).Distinct().ToList()
                : new List<Guid>();
            // Ids are kept only when the array element is a string that parses as a Guid, and they
            // are then de-duplicated. Only ids the product repository returns go into this set,
            // compared case-insensitively so upper- and lower-case spellings match. With no
            // productIds array, or none that parse, the lookup is skipped and the set stays empty.
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ids.Count > 0)
                foreach (var p in await _products.ListWithCurrentPriceAsync(ids: ids, ct: ct).ConfigureAwait(false))
                    found.Add(p.Id.ToString());

            // AiScreenSpec.Validate receives the spec together with the set of existing product
            // ids. Its returned value, not the raw input, is what gets serialized into SpecJson.
            var valid = AiScreenSpec.Validate(spec.Value, found);
            // FailAsync rolls the open transaction back before returning, and every early exit
            // inside the try relies on it.
            if (valid.IsFailure) return await FailAsync<ScreenContentDto>(valid.Error!, ct);
            // The limit check runs after validation, so an invalid spec reports its own error even
            // when the store is full.
            if (await _repo.CountContentsAsync("ai_design", ct).ConfigureAwait(false) >= MaxContents)
                return await FailAsync<ScreenContentDto>(Error.Validation($"En fazla {MaxContents} AI tasarım saklanabilir; eskilerini silin."), ct);

            var now = _clock.UtcNow;
            // New AI designs start as draft; a whitespace-only prompt is stored as null and any
            // other prompt is trimmed.
            var row = new ScreenContentRow
            {
                Id = Guid.NewGuid(), Kind = "ai_design", Name = n, Status = "draft",
                SpecJson = valid.Value!.ToJsonString(), Prompt = string.IsNullOrWhiteSpace(prompt) ? null : prompt.Trim(),
                CreatedAtUtc = now, UpdatedAtUtc = now,
            };
            // No binary payload is passed for AI designs; the design lives in SpecJson.
            await _repo.InsertContentAsync(row, null, _session.UserId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ToDto(row));
        }
        catch (Exception ex)
        {
            // Any exception from the repository or the commit is logged and turned into a generic
            // error after a rollback.
            _logger.LogError(ex, "AI tasarım kaydedilemedi");
            return await FailAsync<ScreenContentDto>(Error.UnexpectedGeneric(), ct);
        }
    }

    /// <summary>
    /// Accepts an uploaded image or video, compares its leading bytes with the declared type, and
    /// stores it as approved content together with its binary data.
    /// </summary>
    public async Task<Result<ScreenContentDto>> UploadAsync(string? name, byte[] data, string? contentType, CancellationToken ct = default)
    {
        // Parameters after a semicolon are dropped and the rest is lower-cased, so "Image/PNG;
        // charset=x" becomes "image/png". A null content type stays null and falls to the default
        // branch.
        var type = contentType?.Split(';')[0].Trim().ToLowerInvariant();
        // Checked before the type switch, so an empty file is reported as empty whatever its
        // declared type.
        if (data.Length == 0)
            return Result.Failure<ScreenContentDto>(Error.Validation("Dosya boş olamaz."));
        string kind;
        switch (type)
        {
            case "image/png" or "image/jpeg":
                if (data.Length > MaxImageBytes) return Result.Failure<ScreenContentDto>(Error.Validation("Görsel en fazla 5 MB olabilir."));
                // İçerik, bildirilen türle aynı olmalı.
                var isPng = data.Length >= 4 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
                var isJpg = data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;
                // && binds tighter than ||, so each declared type is tested only against its own
                // signature; a JPEG declared as PNG fails here. Both signature tests check the
                // length first, so short arrays are never indexed past their end.
                if (type == "image/png" && !isPng || type == "image/jpeg" && !isJpg)
                    return Result.Failure<ScreenContentDto>(Error.Validation("Görsel dosyası bildirilen türle uyuşmuyor."));
                kind = "image";
                break;
            case "video/mp4":
                if (data.Length > MaxVideoBytes) return Result.Failure<ScreenContentDto>(Error.Validation("Video en fazla 25 MB olabilir."));
                // The length test short-circuits, so bytes 4 to 7 are read only when at least 12
                // bytes exist; those four bytes must equal fixed signature values.
                if (data.Length < 12 || data[4] != 0x66 || data[5] != 0x74 || data[6] != 0x79 || data[7] != 0x70)
                    return Result.Failure<ScreenContentDto>(Error.Validation("Video dosyası geçerli bir MP4 değil."));
                kind = "video";
                break;
            default:
                return Result.Failure<ScreenContentDto>(Error.Validation("Yalnız PNG, JPEG ve MP4 yüklenebilir."));
        }
        // The default name depends on the detected kind, and the name is checked only after the
        // file itself has passed.
        var n = Name(name, kind == "image" ? "Görsel" : "Video");
        if (n is null)
            return Result.Failure<ScreenContentDto>(Error.Validation($"Ad en fazla {MaxNameLength} karakter olabilir."));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The cap is per kind, so 100 stored images do not block a video upload.
            if (await _repo.CountContentsAsync(kind, ct).ConfigureAwait(false) >= MaxContents)
                return await FailAsync<ScreenContentDto>(Error.Validation($"En fazla {MaxContents} dosya saklanabilir; eskilerini silin."), ct);
            var now = _clock.UtcNow;
            // Uploads skip the draft stage and record the normalized content type and the byte
            // count.
            var row = new ScreenContentRow
            {
                Id = Guid.NewGuid(), Kind = kind, Name = n, Status = "approved",
                ContentType = type, SizeBytes = data.Length, CreatedAtUtc = now, UpdatedAtUtc = now,
            };
            // Unlike the other inserts, this one passes the file bytes for storage.
            await _repo.InsertContentAsync(row, data, _session.UserId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ToDto(row));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ekran içeriği yüklenemedi");
            return await FailAsync<ScreenContentDto>(Error.UnexpectedGeneric(), ct);
        }
    }

    /// <summary>
    /// Creates a board item that refers to an existing menu design by id, playable without an
    /// approval step.
    /// </summary>
    public async Task<Result<ScreenContentDto>> LinkBoardAsync(Guid? designId, string? name, CancellationToken ct = default)
    {
        if (designId is null)
            return Result.Failure<ScreenContentDto>(Error.Validation("Pano seçilmeli."));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var design = await _designs.GetAsync(designId.Value, ct).ConfigureAwait(false);
            if (design is null) return await FailAsync<ScreenContentDto>(Error.NotFound("Menü tasarımı"), ct);
            // With no name given, the design's own name is used; if that name is longer than
            // MaxNameLength, the link fails even though the caller sent no name.
            var n = Name(name, design.Name);
            if (n is null)
                return await FailAsync<ScreenContentDto>(Error.Validation($"Ad en fazla {MaxNameLength} karakter olabilir."), ct);
            var now = _clock.UtcNow;
            // Only the design id is stored; no spec or bytes are copied from the design.
            var row = new ScreenContentRow
            {
                Id = Guid.NewGuid(), Kind = "board", Name = n, Status = "approved", DesignId = designId,
                CreatedAtUtc = now, UpdatedAtUtc = now,
            };
            await _repo.InsertContentAsync(row, null, _session.UserId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ToDto(row));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Pano içeriğe bağlanamadı");
            return await FailAsync<ScreenContentDto>(Error.UnexpectedGeneric(), ct);
        }
    }

    /// <summary>
    /// Renames content and, for AI designs only, switches it between approved and draft; a null
    /// argument leaves that property unchanged.
    /// </summary>
    public async Task<Result<ScreenContentDto>> UpdateAsync(Guid id, string? name, bool? approved, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var row = await _repo.GetContentAsync(id, ct).ConfigureAwait(false);
            if (row is null) return await FailAsync<ScreenContentDto>(NotFound(), ct);

            // A null name keeps the stored name, and a blank string also falls back to the stored
            // name through Name.
            var newName = name is null ? row.Name : Name(name, row.Name);
            if (newName is null)
                return await FailAsync<ScreenContentDto>(Error.Validation($"Ad en fazla {MaxNameLength} karakter olabilir."), ct);

            var newStatus = row.Status;
            // true gives "approved" and false gives "draft". For images, videos and boards any
            // non-null value is refused, even one that would not change the status.
            if (approved is { } ok)
            {
                // Onay yalnız AI tasarımına sorulur; medya ve pano tasarımları zaten yayınlanabilir.
                if (row.Kind != "ai_design")
                    return await FailAsync<ScreenContentDto>(Error.Validation("Yalnız AI tasarımlar onay ister."), ct);
                newStatus = ok ? "approved" : "draft";
            }

            // The loaded row is changed in memory so the returned DTO shows the new name, status
            // and time without a second read.
            row.Name = newName;
            row.Status = newStatus;
            row.UpdatedAtUtc = _clock.UtcNow;
            // The repository gets the changed fields explicitly, with the acting user and the same
            // timestamp set on the row.
            await _repo.UpdateContentAsync(id, newName, newStatus, _session.UserId, row.UpdatedAtUtc, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ToDto(row));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Id} ekran içeriği güncellenemedi", id);
            return await FailAsync<ScreenContentDto>(Error.UnexpectedGeneric(), ct);
        }
    }

    /// <summary>
    /// The repository reports whether a row was affected; false is rolled back and returned as
    /// not_found.
    /// </summary>
    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var deleted = await _repo.DeleteContentAsync(id, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false);
            if (!deleted) { await _uow.RollbackAsync(ct).ConfigureAwait(false); return Result.Failure(NotFound()); }
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Id} ekran içeriği silinemedi", id);
            // CancellationToken.None keeps the rollback itself from being cancelled by a token
            // that may already have caused the failure.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Reads the stored payload of one content item; a null from the repository becomes not_found,
    /// and the read transaction is rolled back either way.
    /// </summary>
    public async Task<Result<ScreenContentData>> GetDataAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var data = await _repo.GetContentDataAsync(id, ct).ConfigureAwait(false);
            return data is null ? Result.Failure<ScreenContentData>(NotFound()) : Result.Success(data);
        }
        finally { await _uow.RollbackAsync(ct).ConfigureAwait(false); }
    }

    // ---------------- Yayın sırası ----------------

    public async Task<Result<IReadOnlyList<PlaylistItemDto>>> ListPlaylistAsync(string? target, bool onlyActive, CancellationToken ct = default)
    {
        // A null target skips this check and is passed to the repository unchanged; any other
        // value must match one of Targets exactly.
        if (target is not null && !Targets.Contains(target))
            return Result.Failure<IReadOnlyList<PlaylistItemDto>>(Error.Validation("Hedef customer_display, tv ya da kiosk olmalı."));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var items = await _repo.ListPlaylistAsync(target, ct).ConfigureAwait(false);
            // Content is loaded once and indexed by id, so each playlist row is joined in memory
            // rather than by a query per row.
            var byId = (await _repo.ListContentsAsync(ct).ConfigureAwait(false)).ToDictionary(c => c.Id);
            // One local time is taken for the whole loop, so all rows are judged against the same
            // instant.
            var now = LocalNow();
            var list = new List<PlaylistItemDto>();
            foreach (var i in items)
            {
                // Playlist rows whose content is not in the content list are left out of the
                // result.
                if (!byId.TryGetValue(i.ContentId, out var c)) continue;
                // A row is active only when its content is approved and ScreenSchedule.IsActive
                // accepts its enabled flag, dates and time window at local time; a draft AI design
                // is never active.
                var active = c.Status == "approved" && ScreenSchedule.IsActive(i.Enabled, i.StartDate, i.EndDate, i.StartTime, i.EndTime, now);
                // onlyActive both filters out inactive rows and fills in the spec and design id,
                // giving a player what it needs to render; the full listing leaves both null.
                if (onlyActive && !active) continue;
                list.Add(new PlaylistItemDto(i.Id, i.ContentId, i.Target, i.SortOrder, i.DurationSeconds, i.StartDate, i.EndDate,
                    i.StartTime, i.EndTime, i.Enabled, active, c.Name, c.Kind, c.Status,
                    c.ContentType, onlyActive ? Spec(c) : null, onlyActive ? c.DesignId : null));
            }
            return Result.Success<IReadOnlyList<PlaylistItemDto>>(list);
        }
        finally { await _uow.RollbackAsync(ct).ConfigureAwait(false); }
    }

    /// <summary>
    /// Appends a content item to one target's playlist after checking the input, that the content
    /// exists, whether it may be published, and the per-target cap.
    /// </summary>
    public async Task<Result<PlaylistItemDto>> AddItemAsync(PlaylistItemInput input, CancellationToken ct = default)
    {
        if (input.ContentId is null)
            return Result.Failure<PlaylistItemDto>(Error.Validation("İçerik seçilmeli."));
        // Target is required here, unlike in ListPlaylistAsync.
        if (input.Target is null || !Targets.Contains(input.Target))
            return Result.Failure<PlaylistItemDto>(Error.Validation("Hedef customer_display, tv ya da kiosk olmalı."));
        // Schedule rules are checked before the transaction opens; a non-null Error means the
        // input is rejected.
        var schedule = ValidateSchedule(input);
        if (schedule is not null) return Result.Failure<PlaylistItemDto>(schedule);

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var content = await _repo.GetContentAsync(input.ContentId.Value, ct).ConfigureAwait(false);
            if (content is null) return await FailAsync<PlaylistItemDto>(Error.NotFound("İçerik"), ct);
            // Publishable returns a reason when the content may not appear on that target, such as
            // a draft AI design on any target or a video on customer_display.
            var blocked = Publishable(content, input.Target);
            if (blocked is not null) return await FailAsync<PlaylistItemDto>(blocked, ct);

            // The cap counts every row the repository lists for the target; with 50 rows present,
            // the 51st is refused.
            if ((await _repo.ListPlaylistAsync(input.Target, ct).ConfigureAwait(false)).Count >= MaxItemsPerTarget)
                return await FailAsync<PlaylistItemDto>(Error.Validation($"Bir ekranda en fazla {MaxItemsPerTarget} yayın satırı olabilir."), ct);

            var now = _clock.UtcNow;
            // NextSortOrderAsync supplies the position, so new rows go after existing ones.
            // Duration defaults to 10 seconds, and the row is enabled unless the input says false.
            var row = new ScreenPlaylistRow
            {
                Id = Guid.NewGuid(), ContentId = content.Id, Target = input.Target,
                SortOrder = await _repo.NextSortOrderAsync(input.Target, ct).ConfigureAwait(false),
                DurationSeconds = input.DurationSeconds ?? 10,
                StartDate = input.StartDate, EndDate = input.EndDate, StartTime = input.StartTime, EndTime = input.EndTime,
                Enabled = input.Enabled ?? true, CreatedAtUtc = now, UpdatedAtUtc = now,
            };
            await _repo.InsertPlaylistItemAsync(row, _session.UserId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ToItemDto(row, content));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Yayın satırı eklenemedi");
            return await FailAsync<PlaylistItemDto>(Error.UnexpectedGeneric(), ct);
        }
    }

    /// <summary>
    /// Changes the timing and enabled state of an existing playlist row; its content and target
    /// stay fixed.
    /// </summary>
    public async Task<Result<PlaylistItemDto>> UpdateItemAsync(Guid id, PlaylistItemInput input, CancellationToken ct = default)
    {
        var schedule = ValidateSchedule(input);
        if (schedule is not null) return Result.Failure<PlaylistItemDto>(schedule);

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var row = await _repo.GetPlaylistItemAsync(id, ct).ConfigureAwait(false);
            if (row is null) return await FailAsync<PlaylistItemDto>(NotFound(), ct);
            // The content is loaded to build the returned DTO; if it no longer exists, the update
            // is refused as not_found.
            var content = await _repo.GetContentAsync(row.ContentId, ct).ConfigureAwait(false);
            if (content is null) return await FailAsync<PlaylistItemDto>(NotFound(), ct);

            // Duration and Enabled keep their stored values when the input leaves them null. The
            // four date and time fields are always overwritten, so null input clears a schedule
            // window.
            row.DurationSeconds = input.DurationSeconds ?? row.DurationSeconds;
            row.StartDate = input.StartDate;
            row.EndDate = input.EndDate;
            row.StartTime = input.StartTime;
            row.EndTime = input.EndTime;
            row.Enabled = input.Enabled ?? row.Enabled;
            row.UpdatedAtUtc = _clock.UtcNow;
            await _repo.UpdatePlaylistItemAsync(row, _session.UserId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ToItemDto(row, content));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Id} yayın satırı güncellenemedi", id);
            return await FailAsync<PlaylistItemDto>(Error.UnexpectedGeneric(), ct);
        }
    }

    /// <summary>
    /// Follows the same flow as DeleteAsync, but for a playlist row: false from the repository is
    /// rolled back and reported as not_found.
    /// </summary>
    public async Task<Result> DeleteItemAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var deleted = await _repo.DeletePlaylistItemAsync(id, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false);
            if (!deleted) { await _uow.RollbackAsync(ct).ConfigureAwait(false); return Result.Failure(NotFound()); }
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Id} yayın satırı silinemedi", id);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Saves a new order for one target's playlist in a single repository call inside a
    /// transaction.
    /// </summary>
    public async Task<Result> ReorderAsync(string? target, IReadOnlyList<Guid>? ids, CancellationToken ct = default)
    {
        if (target is null || !Targets.Contains(target))
            return Result.Failure(Error.Validation("Hedef customer_display, tv ya da kiosk olmalı."));
        // The list must hold 1 to 50 ids with no repeats; [a, b, a] has 3 entries but only 2
        // distinct ones and is rejected. How ids map to positions is left to
        // SetPlaylistOrderAsync.
        if (ids is null || ids.Count == 0 || ids.Count > MaxItemsPerTarget || ids.Distinct().Count() != ids.Count)
            return Result.Failure(Error.Validation("Sıra listesi geçersiz."));
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            await _repo.SetPlaylistOrderAsync(target, ids, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Yayın sırası kaydedilemedi");
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure(Error.UnexpectedGeneric());
        }
    }

    // ---------------- Yardımcılar ----------------

    /// <summary>İçeriğin verilen ekrana yayınlanamama nedenini döner; yayınlanabiliyorsa null.</summary>
    private static Error? Publishable(ScreenContentRow content, string target)
    {
        // Images and board links pass both checks and may go to any target.
        if (content.Kind == "ai_design" && content.Status != "approved")
            return Error.Unprocessable("Onaylanmamış AI tasarım yayına eklenemez; önce önizleyip onaylayın.");
        // Videoyu oynatan okuyucular TV ve kiosk'tır.
        if (content.Kind == "video" && target == "customer_display")
            return Error.Unprocessable("Müşteri ekranı henüz video oynatmıyor; videoyu TV ya da kiosk listesine ekleyin.");
        return null;
    }

    /// <summary>
    /// Returns the first broken rule, in the order written, or null when all rules pass.
    /// </summary>
    private static Error? ValidateSchedule(PlaylistItemInput i)
    {
        // A null duration skips the range test; 3 and 300 are both allowed, while 2 and 301 are
        // not.
        if (i.DurationSeconds is { } d && (d < 3 || d > 300)) return Error.Validation("Gösterim süresi 3 ile 300 saniye arasında olmalı.");
        if (!ScreenSchedule.IsValidDate(i.StartDate) || !ScreenSchedule.IsValidDate(i.EndDate)) return Error.Validation("Tarih yyyy-MM-dd biçiminde olmalı.");
        if (!ScreenSchedule.IsValidTime(i.StartTime) || !ScreenSchedule.IsValidTime(i.EndTime)) return Error.Validation("Saat HH:mm biçiminde olmalı.");
        // Times must come as a pair, so a start of "08:00" with no end is rejected, while a single
        // date is allowed.
        if ((i.StartTime is null) != (i.EndTime is null)) return Error.Validation("Başlangıç ve bitiş saati birlikte girilmeli.");
        // The order test runs only when both dates convert, and an end equal to the start is
        // allowed.
        if (ScreenSchedule.Date(i.StartDate) is { } s && ScreenSchedule.Date(i.EndDate) is { } e && e < s)
            return Error.Validation("Bitiş tarihi başlangıçtan önce olamaz.");
        return null;
    }

    /// <summary>Yayın sırası zamanı yerel duvar saati sayar.</summary>
    private DateTime LocalNow() => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc), TimeZoneInfo.Local);

    /// <summary>
    /// Trims the given name, or uses fallback when it is null or whitespace. A result over
    /// MaxNameLength returns null, which callers turn into a validation error: 80 characters after
    /// trimming pass and 81 do not.
    /// </summary>
    private static string? Name(string? name, string fallback)
    {
        var n = string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
        return n.Length <= MaxNameLength ? n : null;
    }

    /// <summary>
    /// Rows without SpecJson give null; otherwise the JSON is parsed and its root cloned, so the
    /// element stays usable apart from the parsed document.
    /// </summary>
    private static JsonElement? Spec(ScreenContentRow r)
        => r.SpecJson is null ? null : JsonDocument.Parse(r.SpecJson).RootElement.Clone();

    /// <summary>
    /// SpecifyKind labels the stored creation time as UTC without shifting its value.
    /// </summary>
    private static ScreenContentDto ToDto(ScreenContentRow r) => new(
        r.Id, r.Kind, r.Name, r.Status, Spec(r),
        r.Prompt, r.DesignId, r.ContentType, r.SizeBytes,
        DateTime.SpecifyKind(r.CreatedAtUtc, DateTimeKind.Utc));

    /// <summary>
    /// Active is worked out as in ListPlaylistAsync, but spec and design id are always null here.
    /// </summary>
    private PlaylistItemDto ToItemDto(ScreenPlaylistRow i, ScreenContentRow c) => new(
        i.Id, i.ContentId, i.Target, i.SortOrder, i.DurationSeconds,
        i.StartDate, i.EndDate, i.StartTime, i.EndTime, i.Enabled,
        c.Status == "approved" && ScreenSchedule.IsActive(i.Enabled, i.StartDate, i.EndDate, i.StartTime, i.EndTime, LocalNow()),
        c.Name, c.Kind, c.Status, c.ContentType, null, null);

    /// <summary>
    /// Builds the generic not_found error used for both content and playlist rows, without an
    /// entity name.
    /// </summary>
    private static Error NotFound() => new("not_found", "Kayıt bulunamadı.", null);

    /// <summary>
    /// Rolls back the current unit of work before returning the failure, so an early exit inside a
    /// transaction leaves it closed.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }
}
