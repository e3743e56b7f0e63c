using System.Text.Json;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Services.Printing;
using Pellenex.Realtime.Contracts;

namespace Pellenex.Api.Printing;

/// <summary>
/// Yazıcı sağlık geçişlerini realtime istemcilere yayınlar (<c>printer_health</c>, işlem <c>down</c>/<c>up</c>).
/// Yayın hatası yalnız loglanır.
/// </summary>
public sealed class PrinterHealthNotifier(IRealtimeBroadcaster broadcaster, ILogger<PrinterHealthNotifier> logger)
{
    public const string AggregateType = "printer_health";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task PublishAsync(IReadOnlyList<PrinterHealthTransition> transitions, CancellationToken ct = default)
    {
        if (transitions.Count == 0)
            return;
        try
        {
            await broadcaster.PublishAsync([.. transitions.Select(t => new RealtimeEnvelope(
                Guid.NewGuid(), AggregateType, t.PrinterId, t.IsDown ? "down" : "up",
                JsonSerializer.Serialize(t, Json), t.AtUtc, 0, t.TenantId == Guid.Empty ? null : t.TenantId))], ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "Yazıcı sağlık bildirimi yayınlanamadı.");
        }
    }
}
