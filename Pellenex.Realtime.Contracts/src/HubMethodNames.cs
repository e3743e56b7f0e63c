namespace Pellenex.Realtime.Contracts;

/// <summary>
/// Hub method names shared between the server hub and .NET clients, kept as
/// constants so the C# side is compile-checked.
/// </summary>
public static class HubMethodNames
{
    /// <summary>
    /// Clients invoke hub methods by these strings, so each must match the server hub method name
    /// exactly.
    /// </summary>
    public const string SubscribeStation = "SubscribeStation";
    public const string MarkItemPreparing = "MarkItemPreparing";
    public const string MarkItemReady = "MarkItemReady";
    public const string MarkTicketServed = "MarkTicketServed";
    public const string Heartbeat = "Heartbeat";
}
