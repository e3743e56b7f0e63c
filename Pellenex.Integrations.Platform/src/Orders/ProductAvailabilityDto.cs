/*
 * Immutable record of a remote-coded product's availability and status; ProductName, LastError and
 * SyncedAtUtc may be null.
 */
using System;

namespace Pellenex.Integrations.Platform.Orders;

public sealed record ProductAvailabilityDto(
    string RemoteCode,
    Guid ProductId,
    string? ProductName,
    bool Available,
    string Status,
    string StatusLabel,
    int Attempts,
    string? LastError,
    DateTime? SyncedAtUtc);
