/*
 * Loads and saves the default receipt template per branch and template type, storing its blocks as
 * camelCase JSON with enum values written as names. Reads never throw over bad data: a repository
 * error, a missing row, invalid JSON or an empty block list all fall back to
 * ReceiptTemplate.DefaultFor. GetAsync and SaveAsync use the session's branch and open their own
 * unit of work. GetForActiveTransactionAsync takes the branch explicitly and runs inside the
 * caller's open transaction. Saving overwrites the existing default for that branch and type, or
 * inserts a new one.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Printing;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Şube başına birincil fiş şablonunu okur/kaydeder; kayıt yoksa fabrika ayarı döner.
/// </summary>
public sealed class ReceiptTemplateStore
{
    /// <summary>
    /// Save and load share these options, so blocks written as camelCase with enum names read back
    /// the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly IUnitOfWork _uow;
    private readonly IReceiptTemplateRepository _repo;
    private readonly IPosSession _session;
    private readonly ILogger<ReceiptTemplateStore> _logger;

    public ReceiptTemplateStore(IUnitOfWork uow, IReceiptTemplateRepository repo, IPosSession session, ILogger<ReceiptTemplateStore> logger)
    {
        _uow = uow;
        _repo = repo;
        _session = session;
        _logger = logger;
    }

    public async Task<ReceiptTemplate> GetAsync(ReceiptTemplateType type, int fallbackWidth = 42, CancellationToken ct = default)
    {
        // This transaction exists only for the read and is always rolled back in finally, since
        // nothing is written.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        ReceiptTemplateDefinition? row;
        try
        {
            row = await _repo.FindDefaultAsync(_session.BranchId, type, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A repository failure is logged and treated as "no row", so printing falls back to
            // the default instead of failing.
            _logger.LogWarning(ex, "Fiş şablonu okunamadı, fabrika ayarı kullanılıyor.");
            row = null;
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }

        if (row is null)
        {
            // With no row, the caller's fallbackWidth is used. A row with unusable blocks keeps
            // its own stored width instead.
            return ReceiptTemplate.DefaultFor(type, fallbackWidth);
        }

        var blocks = Deserialize(row.BlocksJson, row.Id);
        if (blocks is null || blocks.Count == 0)
        {
            return ReceiptTemplate.DefaultFor(type, row.WidthChars);
        }

        // Width goes through Normalize on both save and load, so a stored width is normalized
        // again before use.
        return new ReceiptTemplate(ReceiptTemplate.Normalize(row.WidthChars), blocks);
    }

    /// <summary>
    /// Yazdırma anında aktif satış işlemi içinde okur; kendi transaction'ını açmaz.
    /// </summary>
    public async Task<ReceiptTemplate> GetForActiveTransactionAsync(Guid branchId, ReceiptTemplateType type, int fallbackWidth, CancellationToken ct = default)
    {
        ReceiptTemplateDefinition? row;
        try
        {
            // There is no BeginAsync or RollbackAsync here, so the caller's open sale transaction
            // is neither restarted nor ended by this read.
            row = await _repo.FindDefaultAsync(branchId, type, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fiş şablonu açık işlem içinde okunamadı, fabrika ayarı kullanılıyor.");
            row = null;
        }

        if (row is null)
        {
            return ReceiptTemplate.DefaultFor(type, fallbackWidth);
        }

        var blocks = Deserialize(row.BlocksJson, row.Id);
        return blocks is null || blocks.Count == 0
            ? ReceiptTemplate.DefaultFor(type, row.WidthChars)
            : new ReceiptTemplate(ReceiptTemplate.Normalize(row.WidthChars), blocks);
    }

    /// <summary>Şablonu kaydeder (şube+tür birincili üzerine yazar; yoksa oluşturur). Kaydedilen kimliği döner.</summary>
    public async Task<Guid> SaveAsync(ReceiptTemplateType type, ReceiptTemplate template, string name = "Varsayılan", CancellationToken ct = default)
    {
        var branchId = _session.BranchId;
        // Serializing before BeginAsync means a serialization exception propagates before any
        // transaction is opened.
        var blocksJson = JsonSerializer.Serialize(template.Blocks, Json);

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var existing = await _repo.FindDefaultAsync(branchId, type, ct).ConfigureAwait(false);
            Guid id;
            // A new row is marked IsDefault. An existing row keeps its id and flag, and only its
            // name, width and blocks change.
            if (existing is null)
            {
                var row = new ReceiptTemplateDefinition
                {
                    BranchId = branchId,
                    Name = name,
                    Type = type,
                    WidthChars = ReceiptTemplate.Normalize(template.WidthChars),
                    BlocksJson = blocksJson,
                    IsDefault = true,
                };
                await _repo.InsertAsync(row, ct).ConfigureAwait(false);
                id = row.Id;
            }
            else
            {
                existing.Name = name;
                existing.WidthChars = ReceiptTemplate.Normalize(template.WidthChars);
                existing.BlocksJson = blocksJson;
                await _repo.UpdateAsync(existing, ct).ConfigureAwait(false);
                id = existing.Id;
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return id;
        }
        catch
        {
            // Unlike the reads, save failures are rolled back and rethrown to the caller.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Only JsonException is caught. A JSON "null" also yields null, and callers treat null and an
    /// empty list alike.
    /// </summary>
    private IReadOnlyList<ReceiptBlock>? Deserialize(string json, Guid templateId)
    {
        try
        {
            return JsonSerializer.Deserialize<List<ReceiptBlock>>(json, Json);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Fiş şablonu {TemplateId} okunamadı, fabrika ayarı kullanılıyor.", templateId);
            return null;
        }
    }
}
