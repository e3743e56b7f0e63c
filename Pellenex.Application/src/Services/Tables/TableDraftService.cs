/*
 * Keeps one shared, server-side draft per table within the session's branch, stored as JSON lines
 * with a version, an estimated total and the last editor's name. Each public method opens a unit
 * of work at ReadCommitted. Reads always roll back. Writes commit and then broadcast a realtime
 * envelope carrying the table id and the new version. SaveAsync validates before opening the
 * transaction, checks the table, compares the optional expected version, and then either deletes
 * or upserts. Publishing happens only after commit and its errors are swallowed, so a failed
 * broadcast never undoes a stored change.
 */
using System.Data;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Realtime.Contracts;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Tables;

/// <summary>
/// Masa siparişi (henüz mutfağa gönderilmeden) sunucu taslağı — tüm terminaller aynı içeriği görür.
/// </summary>
public sealed class TableDraftService
{
    /// <summary>
    /// Validate rejects any list longer than this.
    /// </summary>
    public const int MaxLines = 200;
    /// <summary>
    /// Quantity must fall in the range greater than 0 and at most 9999.
    /// </summary>
    public const decimal MaxQuantity = 9999;
    public const int MaxNoteLength = 500;
    /// <summary>
    /// Used as the aggregate type of every envelope that PublishAsync sends.
    /// </summary>
    public const string AggregateType = "table_drafts";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options serialize
    /// lines in SaveAsync and read them back in ToDto, so the stored JSON round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IUnitOfWork _uow;
    private readonly ITableDraftRepository _drafts;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ITenantContext _tenant;
    private readonly IRealtimeBroadcaster _broadcaster;
    private readonly ILogger<TableDraftService> _logger;

    public TableDraftService(
        IUnitOfWork uow,
        ITableDraftRepository drafts,
        IPosSession session,
        IClock clock,
        ITenantContext tenant,
        IRealtimeBroadcaster broadcaster,
        ILogger<TableDraftService> logger)
    {
        _uow = uow;
        _drafts = drafts;
        _session = session;
        _clock = clock;
        _tenant = tenant;
        _broadcaster = broadcaster;
        _logger = logger;
    }

    public async Task<Result<IReadOnlyList<TableDraftSummaryDto>>> ListAsync(CancellationToken ct = default)
    {
        // Read-only work still runs inside a transaction; the finally block always rolls it back
        // because nothing is written.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var rows = await _drafts.ListAsync(_session.BranchId, ct).ConfigureAwait(false);
            var list = rows.Select(r => new TableDraftSummaryDto(
                r.TableId, r.LineCount, r.EstimatedTotal, r.Version, Utc(r.UpdatedAtUtc), r.UpdatedByName)).ToList();
            return Result.Success<IReadOnlyList<TableDraftSummaryDto>>(list);
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task<Result<TableDraftDto?>> GetAsync(Guid tableId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The false flag differs from the true passed by SaveAsync and DeleteAsync, which read
            // the row they are about to change.
            var row = await _drafts.GetAsync(_session.BranchId, tableId, false, ct).ConfigureAwait(false);
            return Result.Success<TableDraftDto?>(row is null ? null : ToDto(row));
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Taslağı kaydeder. <paramref name="expectedVersion"/> verilmişse kayıt yalnız sunucudaki sürümle
    /// tam eşleşirse yazılır; aksi halde çakışma olarak sunucudaki taslak döner. Verilmezse en son yazan kazanır.
    /// Boş satır listesi taslağı siler.
    /// </summary>
    public async Task<Result<TableDraftSaveResult>> SaveAsync(
        Guid tableId,
        IReadOnlyList<TableDraftLine> lines,
        int? expectedVersion,
        CancellationToken ct = default)
    {
        // A null list is treated as empty, which deletes the draft below.
        lines ??= [];
        // Validation runs before BeginAsync, so invalid input never opens a transaction.
        var validation = Validate(lines);
        if (validation is not null)
        {
            return Result.Failure<TableDraftSaveResult>(validation);
        }

        // SaveAsync has no finally block, so each path below ends the transaction itself with
        // commit, RollbackAsync or FailAsync.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            if (!await _drafts.TableIsUsableAsync(tableId, ct).ConfigureAwait(false))
            {
                return await FailAsync(Error.Unprocessable("Masa bulunamadı ya da kullanımda değil."), ct);
            }

            var existing = await _drafts.GetAsync(_session.BranchId, tableId, true, ct).ConfigureAwait(false);

            // A missing row counts as version 0. Example: the client sends 3 while the stored row
            // is at 4, so nothing is written and the stored draft comes back. A conflict is a
            // successful result with kind Conflict, not a failure.
            if (expectedVersion is { } expected && (existing?.Version ?? 0) != expected)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Success(new TableDraftSaveResult(
                    TableDraftSaveKind.Conflict, existing is null ? null : ToDto(existing)));
            }

            // The broadcast version is one past the old row, or 1 when no row existed.
            if (lines.Count == 0)
            {
                await _drafts.DeleteAsync(_session.BranchId, tableId, ct).ConfigureAwait(false);
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                await PublishAsync(tableId, "delete", (existing?.Version ?? 0) + 1, ct).ConfigureAwait(false);
                return Result.Success(new TableDraftSaveResult(TableDraftSaveKind.Deleted, null));
            }

            // Versions increase by one per save, so the first save of a table yields version 1.
            var row = new TableDraftRow(
                tableId,
                JsonSerializer.Serialize(lines, Json),
                lines.Count,
                EstimateTotal(lines),
                (existing?.Version ?? 0) + 1,
                _clock.UtcNow,
                _session.DisplayName);

            await _drafts.UpsertAsync(_session.BranchId, row, _session.UserId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // Published only after commit, so listeners never see a version that was rolled back.
            await PublishAsync(tableId, "upsert", row.Version, ct).ConfigureAwait(false);
            return Result.Success(new TableDraftSaveResult(TableDraftSaveKind.Saved, ToDto(row)));
        }
        catch (Exception ex)
        {
            // Any exception, including one raised after commit, is logged and answered with a
            // generic error after a rollback.
            _logger.LogError(ex, "{TableId} masa taslağı kaydedilemedi", tableId);
            return await FailAsync(Error.UnexpectedGeneric(), ct);
        }
    }

    public async Task<Result> DeleteAsync(Guid tableId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var existing = await _drafts.GetAsync(_session.BranchId, tableId, true, ct).ConfigureAwait(false);
            // The delete runs even when no row was found. A broadcast is sent only when a row
            // existed, with its version plus one.
            await _drafts.DeleteAsync(_session.BranchId, tableId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            if (existing is not null)
            {
                await PublishAsync(tableId, "delete", existing.Version + 1, ct).ConfigureAwait(false);
            }
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{TableId} masa taslağı silinemedi", tableId);
            // CancellationToken.None lets the rollback run even if ct has already been cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Rounds only the grand total, not each line. Example: unit price 10, modifier deltas 2 and
    /// 0.5, combo extra 0, quantity 3, tax 0.2 exclusive: unit 12.5, gross 37.5, times 1.2 gives
    /// 45.00. With TaxInclusive set the line stays 37.5.
    /// </summary>
    public static decimal EstimateTotal(IEnumerable<TableDraftLine> lines) =>
        Math.Round(lines.Sum(l =>
        {
            // Null modifiers add nothing.
            var modifiers = l.Modifiers?.Sum(m => m.PriceDelta) ?? 0m;
            var unit = l.UnitPrice + modifiers + l.ComboExtra;
            var lineGross = unit * l.Quantity;
            return lineGross * (l.TaxInclusive ? 1m : 1m + l.TaxRate);
        }), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Stops at the first broken rule and returns its error, or null when all lines pass. An empty
    /// list always passes.
    /// </summary>
    private static Error? Validate(IReadOnlyList<TableDraftLine> lines)
    {
        if (lines.Count > MaxLines)
        {
            return Error.Validation($"Taslakta en fazla {MaxLines} satır olabilir.");
        }

        foreach (var line in lines)
        {
            if (line.ProductId == Guid.Empty)
            {
                return Error.Validation("Ürün kimliği boş olamaz.");
            }

            if (line.Quantity <= 0 || line.Quantity > MaxQuantity)
            {
                return Error.Validation($"Adet sıfırdan büyük ve en fazla {MaxQuantity:0} olmalıdır.");
            }

            if (line.UnitPrice < 0)
            {
                return Error.Validation("Birim fiyat negatif olamaz.");
            }

            if (line.TaxRate < 0)
            {
                return Error.Validation("KDV oranı negatif olamaz.");
            }

            if (line.Note is not null && line.Note.Length > MaxNoteLength)
            {
                return Error.Validation($"Not en fazla {MaxNoteLength} karakter olabilir.");
            }
        }

        return null;
    }

    /// <summary>
    /// JSON that deserializes to null yields an empty line list.
    /// </summary>
    private static TableDraftDto ToDto(TableDraftRow r) => new(
        r.TableId,
        JsonSerializer.Deserialize<List<TableDraftLine>>(r.LinesJson, Json) ?? [],
        r.Version,
        r.EstimatedTotal,
        Utc(r.UpdatedAtUtc),
        r.UpdatedByName);

    /// <summary>
    /// Relabels the Kind without shifting the clock value, so an Unspecified or Local value is
    /// taken to be UTC as stored.
    /// </summary>
    private static DateTime Utc(DateTime d) =>
        d.Kind == DateTimeKind.Utc ? d : DateTime.SpecifyKind(d, DateTimeKind.Utc);

    /// <summary>
    /// Rolls back the open unit of work before wrapping the error.
    /// </summary>
    private async Task<Result<TableDraftSaveResult>> FailAsync(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<TableDraftSaveResult>(error);
    }

    /// <summary>
    /// Taslak değişimini en iyi gayretle yayınlar; yayın hatası yalnız uyarı olarak loglanır.
    /// </summary>
    private async Task PublishAsync(Guid tableId, string operation, int version, CancellationToken ct)
    {
        try
        {
            // The payload holds only the table id and version in camelCase; listeners must fetch
            // the draft itself.
            var payload = JsonSerializer.Serialize(new { tableId, version }, Json);
            await _broadcaster.PublishAsync([new RealtimeEnvelope(
                Guid.NewGuid(), AggregateType, tableId, operation, payload,
                _clock.UtcNow, version,
                _tenant.TenantId == Guid.Empty ? null : _tenant.TenantId)], ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{TableId} masa taslağı yayını başarısız", tableId);
        }
    }
}
