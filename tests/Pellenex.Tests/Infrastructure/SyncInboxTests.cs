/*
 * Drives InboxProcessor with in-test ISyncClient implementations instead of a network server,
 * against the shared PellenexApp database. The first test pulls the same units upsert twice. It
 * checks that the row is written once, that a local edit made between the pulls survives, and that
 * inbox_messages holds one applied row for the message. The second test runs the processor as a
 * hosted loop whose first reachability check throws the exception HttpClient raises on a timeout.
 * It checks that the loop still polls again.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;
using Pellenex.Application.Abstractions.Sync;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Sync.Options;
using Pellenex.Sync.Processors;
using Pellenex.Tests.Api;
using Xunit;

namespace Pellenex.Tests.Infrastructure;

/// <summary>The sync inbox: InboxProcessor pulls from the central server and SyncStore applies against PostgreSQL.</summary>
public class SyncInboxTests(PellenexApp app) : IClassFixture<PellenexApp>
{
    [Fact]
    public async Task An_envelope_applies_once_and_its_replay_is_skipped()
    {
        // Waits for the migration outcome so the units and inbox_messages tables exist before
        // anything reads or writes them.
        await app.Services.GetRequiredService<Pellenex.Api.Bootstrap.MigrationStartupState>().WaitForOutcomeAsync(CancellationToken.None);
        // Single() throws unless the fixture holds exactly one tenant.
        var tenant = app.Services.GetRequiredService<ITenantRegistry>().All.Single();
        var unitId = Guid.NewGuid();
        var payload = JsonSerializer.Serialize(new
        {
            Id = unitId, TenantId = tenant.TenantId, Code = "KG", Name = "Kilogram", Decimals = 3, AllowsFractional = true,
            CreatedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow, IsDeleted = false, RowVersion = 1_000_000L,
        });
        // The envelope carries the same version as the payload's RowVersion. Its MessageId is what
        // inbox_messages is queried by later.
        var envelope = new SyncEnvelope(Guid.NewGuid(), "units", unitId, "upsert", payload, DateTime.UtcNow, 1_000_000L);
        var server = new CentralStandIn(envelope);
        // Default options are enough, because PullOnceAsync is called directly and the hosted loop
        // never starts.
        var inbox = new InboxProcessor(app.Services.GetRequiredService<IServiceScopeFactory>(), server,
            Options.Create(new SyncOptions()), NullLogger<InboxProcessor>.Instance);
        await using var db = new NpgsqlConnection(app.ConnectionString);

        // Each pull runs inside a background tenant scope begun with the tenant's code. The scope
        // is disposed once the pull returns.
        using (app.Services.GetRequiredService<IBackgroundTenantScope>().Begin(tenant.Code))
            await inbox.PullOnceAsync(CancellationToken.None);
        Assert.Equal("Kilogram", await db.ExecuteScalarAsync<string>("SELECT name FROM units WHERE id = @unitId", new { unitId }));

        // The name is changed locally between the pulls. If the replay were applied, it would be
        // put back to Kilogram.
        await db.ExecuteAsync("UPDATE units SET name = 'Yerel' WHERE id = @unitId", new { unitId });
        using (app.Services.GetRequiredService<IBackgroundTenantScope>().Begin(tenant.Code))
            await inbox.PullOnceAsync(CancellationToken.None);

        // Two pulls show the server did hand the envelope over again, so the skip was decided by
        // the inbox.
        Assert.Equal(2, server.Pulls);
        Assert.Equal("Yerel", await db.ExecuteScalarAsync<string>("SELECT name FROM units WHERE id = @unitId", new { unitId }));
        var rows = (await db.QueryAsync<string>("SELECT status FROM inbox_messages WHERE server_message_id = @MessageId", new { envelope.MessageId })).ToList();
        // A single applied row means the replay added no second inbox entry.
        Assert.Equal(["applied"], rows);
    }

    [Fact]
    public async Task A_client_timeout_does_not_stop_the_inbox_from_pulling_again()
    {
        var server = new TimingOutCentral();
        var inbox = new InboxProcessor(app.Services.GetRequiredService<IServiceScopeFactory>(), server,
            Options.Create(new SyncOptions { PullInterval = TimeSpan.FromMilliseconds(10) }), NullLogger<InboxProcessor>.Instance);

        await inbox.StartAsync(CancellationToken.None);
        // WhenAny against a five-second delay bounds the wait; Assert.Same then checks which task
        // finished first.
        var second = await Task.WhenAny(server.SecondCall.Task, Task.Delay(TimeSpan.FromSeconds(5)));
        await inbox.StopAsync(CancellationToken.None);

        Assert.Same(server.SecondCall.Task, second);
    }

    /// <summary>A central server whose first reachability check times out as HttpClient.Timeout does; later ones report it down.</summary>
    private sealed class TimingOutCentral : ISyncClient
    {
        private int _calls;
        /// <summary>
        /// Continuations run asynchronously, so the test's await does not resume inline on the
        /// processor's thread.
        /// </summary>
        public TaskCompletionSource SecondCall { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task<bool> IsReachableAsync(CancellationToken ct = default)
        {
            // Interlocked keeps the count exact if checks overlap. Calls after the first report
            // the server as down, so the loop attempts nothing more. TrySetResult tolerates third
            // and later calls.
            if (Interlocked.Increment(ref _calls) == 1)
                throw new TaskCanceledException("The request was canceled due to the configured HttpClient.Timeout of 100 seconds elapsing.");
            SecondCall.TrySetResult();
            return Task.FromResult(false);
        }
        public Task<SyncFeedPage> PullFeedAsync(SyncFeedCursor after, int batchSize, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<SyncEnvelope>> PullAsync(long sinceServerVersion, int batchSize, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SyncPushResult> PushAsync(IReadOnlyList<SyncEnvelope> envelopes, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<SyncEnvelope>> PullSnapshotAsync(long sinceServerVersion, int batchSize, CancellationToken ct = default) => throw new NotSupportedException();
    }

    /// <summary>A central server without the change feed that hands out the same envelope on every legacy pull.</summary>
    private sealed class CentralStandIn(SyncEnvelope envelope) : ISyncClient
    {
        public int Pulls { get; private set; }
        public Task<bool> IsReachableAsync(CancellationToken ct = default) => Task.FromResult(true);
        /// <summary>
        /// The feed returns a null page. The first test's count of two PullAsync calls shows the
        /// processor then uses the legacy pull.
        /// </summary>
        public Task<SyncFeedPage> PullFeedAsync(SyncFeedCursor after, int batchSize, CancellationToken ct = default) => Task.FromResult<SyncFeedPage>(null!);
        public Task<IReadOnlyList<SyncEnvelope>> PullAsync(long sinceServerVersion, int batchSize, CancellationToken ct = default)
        {
            // Pulls counts legacy pulls so the test can confirm that the second round reached the
            // server.
            Pulls++;
            return Task.FromResult<IReadOnlyList<SyncEnvelope>>([envelope]);
        }
        public Task<SyncPushResult> PushAsync(IReadOnlyList<SyncEnvelope> envelopes, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<SyncEnvelope>> PullSnapshotAsync(long sinceServerVersion, int batchSize, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
