/*
 * Holds one local database connection and at most one transaction at a time for a caller. After a
 * successful commit it publishes the realtime envelopes that were queued in the shared
 * PendingRealtimeEnvelopes during the work. The expected order is BeginAsync, then work through
 * Connection and Transaction, then CommitAsync or RollbackAsync, and finally DisposeAsync.
 * Rollback and dispose clear the queue, so nothing is published for discarded work. The connection
 * survives across transactions and is closed only on dispose.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Persistence.Outbox;
using Pellenex.Realtime.Contracts;
using Microsoft.Extensions.Logging;

namespace Pellenex.Persistence.UnitOfWork;

internal sealed class UnitOfWork : IUnitOfWork
{
    private readonly INpgsqlConnectionFactory _factory;
    private readonly PendingRealtimeEnvelopes _pending;
    private readonly IRealtimeBroadcaster _broadcaster;
    private readonly ILogger<UnitOfWork> _logger;

    /// <summary>
    /// Created on the first BeginAsync and reused by later ones until disposal.
    /// </summary>
    private DbConnection? _connection;
    private DbTransaction? _transaction;
    private bool _disposed;

    public UnitOfWork(
        INpgsqlConnectionFactory factory,
        PendingRealtimeEnvelopes pending,
        IRealtimeBroadcaster broadcaster,
        ILogger<UnitOfWork> logger)
    {
        _factory = factory;
        _pending = pending;
        _broadcaster = broadcaster;
        _logger = logger;
    }

    // Throws if BeginAsync() wasn't called.
    public DbConnection Connection =>
        _connection ?? throw new InvalidOperationException("UnitOfWork.BeginAsync() must be called first.");

    /// <summary>
    /// After dispose, this and Connection throw InvalidOperationException rather than
    /// ObjectDisposedException, because the fields are null.
    /// </summary>
    public DbTransaction Transaction =>
        _transaction ?? throw new InvalidOperationException("UnitOfWork has no active transaction.");

    public async Task BeginAsync(IsolationLevel isolation = IsolationLevel.ReadCommitted,
        CancellationToken ct = default)
    {
        ThrowIfDisposed();
        // A second Begin joins the open transaction instead of nesting, and its isolation argument
        // is ignored.
        if (_transaction is not null)
        {
            return;
        }

        _connection ??= _factory.CreateLocal();
        // The connection may still be open from an earlier transaction in this unit.
        if (_connection.State != ConnectionState.Open)
        {
            await _connection.OpenAsync(ct).ConfigureAwait(false);
        }

        _transaction = await _connection.BeginTransactionAsync(isolation, ct).ConfigureAwait(false);
    }

    public async Task CommitAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        if (_transaction is null)
        {
            throw new InvalidOperationException("No active transaction to commit.");
        }

        await _transaction.CommitAsync(ct).ConfigureAwait(false);
        await _transaction.DisposeAsync().ConfigureAwait(false);
        // Clearing the field lets a later BeginAsync start a new transaction on the same
        // connection.
        _transaction = null;

        // The DB change is durable at this point. Broadcast what was enqueued during the transaction.
        // If this fails, the change is still committed; the outbox processor will catch up later.
        IReadOnlyList<RealtimeEnvelope> envelopes = _pending.Drain();
        if (envelopes.Count > 0)
        {
            try
            {
                await _broadcaster.PublishAsync(envelopes, ct).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception,
                    "Realtime broadcast failed for {Count} envelope(s); outbox processor will catch up.",
                    envelopes.Count);
            }
        }
    }

    public async Task RollbackAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        // The queue is cleared even when no transaction exists, so envelopes enqueued outside one
        // are dropped too.
        _pending.Clear();
        if (_transaction is null) // no-op if nothing was begun
        {
            return;
        }

        await _transaction.RollbackAsync(ct).ConfigureAwait(false);
        await _transaction.DisposeAsync().ConfigureAwait(false);
        _transaction = null;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _pending.Clear();
        if (_transaction is not null)
        {
            try
            {
                // No token is available here; the rollback runs without cancellation.
                await _transaction.RollbackAsync().ConfigureAwait(false);
            }
            catch
            {
                // The connection may be gone; the transaction will be cleaned up server-side anyway.
            }

            // Disposal of the transaction runs even when the rollback threw.
            await _transaction.DisposeAsync().ConfigureAwait(false);
            _transaction = null;
        }

        if (_connection is not null)
        {
            await _connection.DisposeAsync().ConfigureAwait(false);
            _connection = null;
        }
    }

    /// <summary>
    /// Called only by BeginAsync, CommitAsync and RollbackAsync.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(UnitOfWork));
        }
    }
}
