using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Realtime.Contracts;
using Pellenex.Realtime.Hub;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Pellenex.Realtime.Broadcasting;

/// <summary>
/// SignalR'a bağlı <see cref="IRealtimeBroadcaster"/>.
/// <para>
/// Yayın kanalı: <c>Clients.Groups(...)</c> — tenant grubu.
/// <see cref="PellenexHub"/> her bağlantıyı tenant grubuna ekler —
/// yayılanlar aynı grubu hedefler.
/// </para>
/// </summary>
public sealed class SignalRRealtimeBroadcaster : IRealtimeBroadcaster
{
    private readonly IHubContext<PellenexHub, IPellenexRealtimeClient> _hub;
    private readonly ILogger<SignalRRealtimeBroadcaster> _logger;
    // Varsayılan tenant appsettings'ten
    // RealtimeTenantGroups.DefaultTenant(configuration) ile okunur.
    private readonly IConfiguration? _configuration;

    public SignalRRealtimeBroadcaster(
        IHubContext<PellenexHub, IPellenexRealtimeClient> hub,
        ILogger<SignalRRealtimeBroadcaster> logger,
        IConfiguration? configuration = null)
    {
        _hub = hub;
        _logger = logger;
        _configuration = configuration;
    }

    /// <summary>
    /// Zarfın gideceği GRUP LİSTESİ: <c>Envelope.TenantId</c> doluysa O grup;
    /// aksi halde <see cref="RealtimeTenantGroups.DefaultTenant"/>.
    /// <para>
    /// Zarf yalnız o tenant'ın grubuna gider; tenant claim'i olmayan
    /// bağlantıların (boş-tenant grubu) başka tenant'ların zarfını işitmemesi için.
    /// </para>
    /// </summary>
    private IReadOnlyList<string> TargetGroups(RealtimeEnvelope env)
    {
        var defaultTenant = RealtimeTenantGroups.DefaultTenant(_configuration);
        var target = env.TenantId is { } tid && tid != Guid.Empty
            ? tid
            : defaultTenant;
        return new List<string> { RealtimeTenantGroups.GroupName(target) };
    }

    public async Task PublishAsync(
        IReadOnlyList<RealtimeEnvelope> envelopes,
        CancellationToken ct = default)
    {
        if (envelopes.Count == 0)
        {
            return;
        }

        // Tek istemci kapalıysa hata fırlamasın, worker'ı tıkamasın:
        // her envelope ayrı broadcast.
        int success = 0;
        foreach (var env in envelopes)
        {
            try
            {
                await _hub.Clients
                    .Groups(TargetGroups(env))
                    .OnEnvelope(env)
                    .ConfigureAwait(false);
                success++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Broadcast failed for envelope {MessageId} ({Aggregate}/{Op}).",
                    env.MessageId, env.AggregateType, env.Operation);
                // Bir envelope başarısızsa diğerleri gitmeye devam etsin.
            }
        }

        _logger.LogInformation(
            "Realtime broadcast: {Success}/{Total} envelope(s) sent ({Aggregates}).",
            success, envelopes.Count,
            string.Join(",", envelopes.Select(e => e.AggregateType + "/" + e.Operation)));
    }
}
