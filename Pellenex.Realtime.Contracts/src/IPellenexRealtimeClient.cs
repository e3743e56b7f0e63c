namespace Pellenex.Realtime.Contracts;

/// <summary>
/// Compile-checked shape of the server-to-client contract: the methods the
/// server invokes on connected clients.
/// </summary>
public interface IPellenexRealtimeClient
{
    /// <summary>
    /// Each member name is sent as the callback name, so renaming one breaks clients that register
    /// handlers by string.
    /// </summary>
    Task OnEnvelope(RealtimeEnvelope envelope);

    Task OnKitchenTicketCreated(KitchenTicketDto dto);
    Task OnKitchenTicketUpdated(KitchenTicketDto dto);

    Task OnKitchenItemStatusChanged(Guid ticketId, Guid itemId, string newStatus);

    Task OnPresence(PresenceEvent ev);
}
