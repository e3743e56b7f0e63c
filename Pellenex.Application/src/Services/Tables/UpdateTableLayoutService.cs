/*
 * Saves a batch of table position and size changes from the floor plan in one transaction. Each
 * item is first normalized, then the whole list goes to the repository's layout update and is
 * committed. Any exception is logged, the transaction is rolled back and a generic unexpected
 * error is returned, so callers only ever see success or failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Tables;

/// <summary>
/// Toplu masa yerleşimi güncelleme use case'i.
/// Plan ekranında sürükle-bırak ile değişen X/Y/W/H'leri tek transaction'da kaydeder.
/// </summary>
public sealed class UpdateTableLayoutService
{
    /// <summary>
    /// Floor for width and height: a width of 40 is stored as 60, while a height of 70 stays 70.
    /// </summary>
    private const int MinWidth = 60;
    private const int MinHeight = 50;

    private readonly IUnitOfWork _uow;
    private readonly ITableRepository _tables;
    private readonly ILogger<UpdateTableLayoutService> _logger;

    public UpdateTableLayoutService(
        IUnitOfWork uow,
        ITableRepository tables,
        ILogger<UpdateTableLayoutService> logger)
    {
        _uow = uow;
        _tables = tables;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(IReadOnlyList<TableLayoutUpdate> items, CancellationToken ct = default)
    {
        // An empty batch succeeds at once without opening a transaction.
        if (items.Count == 0) return Result.Success(true);

        // Konumları sıfırın altına düşürme, W/H'ye minimum clamp uygula
        var normalized = items.Select(i => i with
        {
            PosX = i.PosX is null ? null : Math.Max(0, i.PosX.Value),
            PosY = i.PosY is null ? null : Math.Max(0, i.PosY.Value),
            Width = Math.Max(MinWidth, i.Width),
            Height = Math.Max(MinHeight, i.Height),
        }).ToList();

        // The transaction has to start before the update so that every table row is committed or
        // rolled back together.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            await _tables.UpdateLayoutAsync(normalized, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Masa yerleşimi güncellendi: {Count} masa", normalized.Count);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Masa yerleşimi güncellenirken hata");
            // Rollback gets CancellationToken.None so it still runs when ct is already cancelled;
            // a cancellation caught here also ends as the generic failure.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.UnexpectedGeneric());
        }
    }
}
