using System.Data;
using System.Data.Common;

namespace Pellenex.Application.Abstractions.Persistence;

/// <summary>A database transaction shared by the repositories of one use case.</summary>
public interface IUnitOfWork : IAsyncDisposable
{
    /// <summary>
    /// Defaults to ReadCommitted.
    /// </summary>
    Task BeginAsync(IsolationLevel isolation = IsolationLevel.ReadCommitted, CancellationToken ct = default);

    DbConnection Connection { get; }
    /// <summary>
    /// Nullable, unlike Connection, so repositories must handle having no transaction.
    /// </summary>
    DbTransaction? Transaction { get; }

    Task CommitAsync(CancellationToken ct = default);
    Task RollbackAsync(CancellationToken ct = default);
}
