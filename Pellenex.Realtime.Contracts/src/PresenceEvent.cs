/*
 * Immutable record reporting a connection going online or offline at AtUtc.
 */
using System;

namespace Pellenex.Realtime.Contracts;

public sealed record PresenceEvent(
    string ConnectionId,
    string? DeviceId,
    string DeviceKind,
    string? Station,
    bool Online,
    DateTime AtUtc);
