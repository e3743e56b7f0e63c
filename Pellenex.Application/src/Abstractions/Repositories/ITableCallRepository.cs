using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Calls are keyed by table and kind. Open-call lookup and cooldown timing both use that pair.
/// </summary>
public interface ITableCallRepository
{
    /// <summary>Masanın aynı türdeki AÇIK kaydını FOR UPDATE ile bulur.</summary>
    Task<TableCallRow?> FindOpenForUpdateAsync(Guid tableId, string kind, CancellationToken ct = default);

    /// <summary>Cooldown için son kaydın zamanı — yanıt verilmiş/kapanmış olsa da.</summary>
    Task<DateTime?> LastCreatedAtAsync(Guid tableId, string kind, CancellationToken ct = default);

    /// <summary>
    /// Returns the new call id. sessionId is optional, while branch, table and visit are required.
    /// </summary>
    Task<Guid> InsertAsync(Guid branchId, Guid tableId, Guid visitId, Guid? sessionId,
        string kind, DateTime nowUtc, CancellationToken ct = default);

    Task<IReadOnlyList<TableCallRow>> ListOpenAsync(Guid branchId, CancellationToken ct = default);
    Task<TableCallRow?> GetForUpdateAsync(Guid id, CancellationToken ct = default);

    /// <summary>Idempotent "Gidiyorum": zaten yanıtlanmışsa mevcut sahibi korur.</summary>
    Task AcknowledgeAsync(Guid id, Guid? userId, string? userName, DateTime nowUtc,
        CancellationToken ct = default);
}
