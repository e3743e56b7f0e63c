/*
 * Handles the SignalR hub connections and the calls that clients make. On connect, the hub refuses
 * new connections while the host is stopping. It then reads device hints from request headers and
 * joins the tenant group and, if a station is given, the station group. Finally it tells the
 * tenant group that the device is online. Disconnect sends the same presence event with Online
 * false. The item and ticket methods check a role capability from the caller's claims first. Then
 * each resolves a scoped kitchen service in a fresh async scope and logs a failed result instead
 * of throwing it.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Security;
using Pellenex.Domain.Common;
using Pellenex.Domain.Kitchen;
using Pellenex.Realtime.Contracts;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pellenex.Realtime.Hub;

/// <summary>
/// Ana SignalR hub'ı: istemci-tarafı bağlantı yönetimi + faz geçişi
/// çağrıları (istemci hub'a istek atıyor).
/// </summary>
public sealed class PellenexHub : Hub<IPellenexRealtimeClient>
{
    /// <summary>
    /// Kept so that each hub call can create its own scope for the scoped kitchen services.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<PellenexHub> _logger;
    /// <summary>
    /// Tenant kaynağı — <see cref="RealtimeTenantGroups.ForConnection"/>
    /// claim'i / varsayılanı çözer (yayın tarafındakiyle aynı çözünürlük).
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration? _configuration;

    /// <summary>
    /// Kimlik bilgisi <c>HubConnectionBuilder.Headers</c> hint'iyle gelir;
    /// yoksa connection kabul edilir, default <c>unknown</c> loglanır.
    /// </summary>
    public PellenexHub(
        IServiceScopeFactory scopes,
        ILogger<PellenexHub> logger,
        Microsoft.Extensions.Configuration.IConfiguration? configuration = null,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime? lifetime = null)
    {
        _scopes = scopes;
        _logger = logger;
        _configuration = configuration;
        _lifetime = lifetime;
    }

    /// <summary>
    /// Optional; when it is null the shutdown check in OnConnectedAsync never aborts.
    /// </summary>
    private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime? _lifetime;

    /// <summary>
    /// Üyenin tenant grubu (claim veya varsayılan). OnConnected/Disconnected
    /// aynı çözünürlüğü kullanır.
    /// </summary>
    private string TenantGroup => RealtimeTenantGroups.GroupName(
        RealtimeTenantGroups.ForConnection(Context.User, _configuration));

    public override async Task OnConnectedAsync()
    {
        // Uygulama kapanırken gelen yeni bağlantılar anında kapatılır.
        if (_lifetime?.ApplicationStopping.IsCancellationRequested == true)
        {
            // Aborts and returns at once, so a stopping host adds no group membership and sends no
            // presence event.
            Context.Abort();
            return;
        }

        var (deviceKind, deviceId, station) = ReadDeviceContext();

        _logger.LogInformation(
            "Client connected. ConnectionId={ConnectionId} DeviceKind={DeviceKind} DeviceId={DeviceId} Station={Station}",
            Context.ConnectionId, deviceKind, deviceId, station);

        // Her bağlantı kendi tenant grubuna eklenir.
        await Groups.AddToGroupAsync(Context.ConnectionId, TenantGroup).ConfigureAwait(false);

        // A blank or missing X-Station header adds no station group here; SubscribeStation can add
        // one later.
        if (!string.IsNullOrWhiteSpace(station))
            await Groups.AddToGroupAsync(Context.ConnectionId, GroupNameForStation(station!)).ConfigureAwait(false);

        // Presence goes only to the caller's own tenant group, so other tenants never see this
        // device.
        await Clients.Group(TenantGroup).OnPresence(new PresenceEvent(
            ConnectionId: Context.ConnectionId,
            DeviceId: deviceId,
            DeviceKind: deviceKind,
            Station: station,
            Online: true,
            AtUtc: DateTime.UtcNow)).ConfigureAwait(false);

        await base.OnConnectedAsync().ConfigureAwait(false);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        // Reads the headers again instead of storing them from connect, so the values come from
        // the same request context.
        var (deviceKind, deviceId, station) = ReadDeviceContext();

        _logger.LogInformation(
            "Client disconnected. ConnectionId={ConnectionId}", Context.ConnectionId);

        await Clients.Group(TenantGroup).OnPresence(new PresenceEvent(
            ConnectionId: Context.ConnectionId,
            DeviceId: deviceId,
            DeviceKind: deviceKind,
            Station: station,
            Online: false,
            AtUtc: DateTime.UtcNow)).ConfigureAwait(false);

        await base.OnDisconnectedAsync(exception).ConfigureAwait(false);
    }

    public async Task SubscribeStation(string station)
    {
        // Ignores blank names, so a group named just "station:" is never joined.
        if (string.IsNullOrWhiteSpace(station)) return;
        await Groups.AddToGroupAsync(Context.ConnectionId, GroupNameForStation(station)).ConfigureAwait(false);
    }

    // ---- Remote call metotları (hub-based CRUD) --------------

    public Task MarkItemPreparing(Guid ticketId, Guid itemId)
        => UpdateItemStatusAsync(ticketId, itemId, KitchenItemStatus.Preparing);

    public Task MarkItemReady(Guid ticketId, Guid itemId)
        => UpdateItemStatusAsync(ticketId, itemId, KitchenItemStatus.Ready);

    public async Task MarkTicketServed(Guid ticketId)
    {
        // Checked before any scope is created, so a rejected caller gets a HubException and no
        // service is resolved.
        EnsureCapability("service.deliver", nameof(MarkTicketServed));
        // SCOPED servisi her çağrıda yeni bir DI kapsamında çözülür
        // (singleton scopes üzerinden).
        await using var scope = _scopes.CreateAsyncScope();
        var service = scope.ServiceProvider.GetRequiredService<Pellenex.Application.Services.Kitchen.KitchenServiceHandoffService>();
        var result = await service.DeliverTicketAsync(
            ticketId, CancellationToken.None).ConfigureAwait(false);
        // A failed result is only logged; the client gets no error and the call completes
        // normally.
        if (result.IsFailure) _logger.LogWarning(
            "MarkTicketServed başarısız: {TicketId}: {Code} {Message}",
            ticketId, result.Error.Code, result.Error.Message);
    }

    /// <summary>
    /// Heartbeat — istemci periyodik çağırır; sunucu tarafında iş yapılmaz.
    /// </summary>
    public Task Heartbeat() => Task.CompletedTask;

    /// <summary>
    /// ticketId is used only in the log message; the service receives itemId and the new status.
    /// </summary>
    private async Task UpdateItemStatusAsync(Guid ticketId, Guid itemId, KitchenItemStatus newStatus)
    {
        // Rol-tabanlı erişim denetimi: hazırlama (Preparing/Ready) → 'kitchen.prepare'
        EnsureCapability("kitchen.prepare", $"MarkItem{newStatus}");

        await using var scope = _scopes.CreateAsyncScope();
        var service = scope.ServiceProvider.GetRequiredService<Pellenex.Application.Services.Kitchen.UpdateKitchenItemStatusService>();
        // Runs with CancellationToken.None, so the update is not cancelled by the hub call.
        var result = await service.ExecuteAsync(
            itemId, newStatus, CancellationToken.None).ConfigureAwait(false);
        if (result.IsFailure) _logger.LogWarning(
            "MarkItem{Status} failed for ticket={TicketId} item={ItemId}: {Code} {Message}",
            newStatus, ticketId, itemId, result.Error.Code, result.Error.Message);
    }

    /// <summary>
    /// Bağlantının claim'inden kullanıcı rolünü okuyup beklenen
    /// capability ile uyumluysa izin verir; aksi halde HubException.
    /// Red kayıt altına alınır.
    /// </summary>
    private void EnsureCapability(string capability, string methodName)
    {
        // Checks the short "role" claim first and the standard role claim type only if the short
        // one is missing.
        var roleClaim = Context.User?.FindFirst("role")?.Value
                     ?? Context.User?.FindFirst(System.Security.Claims.ClaimTypes.Role)?.Value;
        // Used only for the denial log, falling back through sub, name identifier and identity
        // name to "bilinmiyor".
        var subject = Context.User?.FindFirst("sub")?.Value
                   ?? Context.User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                   ?? Context.User?.Identity?.Name
                   ?? "bilinmiyor";

        // Parsing ignores case, so "kitchen" matches the same role as "Kitchen". IsDefined rejects
        // numeric strings such as "42", which TryParse accepts as undefined role values.
        if (Enum.TryParse<UserRole>(roleClaim, ignoreCase: true, out var role)
            && Enum.IsDefined(role)
            && Capabilities.Has(role, capability))
        {
            return;
        }

        _logger.LogWarning(
            "Hub yetkisi reddedildi: Kullanıcı={User}, Rol={Role}, Metot={Method}",
            subject, roleClaim ?? "bilinmiyor", methodName);

        // The message of a HubException reaches the calling client; the denial has already been
        // logged above.
        throw new HubException("Bu işlem için yetkiniz yok.");
    }

    private (string deviceKind, string deviceId, string? station) ReadDeviceContext()
    {
        // HubConnectionBuilder.Headers ile gelen hint'ler.
        var headers = Context.GetHttpContext()?.Request.Headers;
        // A missing header gives an empty string, and a missing HttpContext gives null; the checks
        // below treat both as blank.
        var deviceKind = headers?[DeviceKindHeader].ToString();
        var deviceId = headers?[DeviceIdHeader].ToString();
        var station = headers?[StationHeader].ToString();
        // Without X-Device-Id the connection id becomes the device id, so every presence event
        // still has an identifier.
        return (
            deviceKind: string.IsNullOrWhiteSpace(deviceKind) ? "unknown" : deviceKind!,
            deviceId: string.IsNullOrWhiteSpace(deviceId) ? Context.ConnectionId : deviceId!,
            station: string.IsNullOrWhiteSpace(station) ? null : station);
    }

    /// <summary>
    /// For example, "grill" gives "station:grill". This prefix keeps station groups apart from the
    /// "tenant:" groups.
    /// </summary>
    public static string GroupNameForStation(string station) => $"station:{station}";

    private const string DeviceKindHeader = "X-Device-Kind";
    private const string DeviceIdHeader = "X-Device-Id";
    private const string StationHeader = "X-Station";
}
