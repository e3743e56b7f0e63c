/*
 * Immutable value-equality records carrying external order line items and the status of queued
 * order commands.
 */
namespace Pellenex.Integrations.Platform.Orders;

/// <summary>
/// Options defaults to null, so callers may omit it.
/// </summary>
public sealed record ExternalOrderItemDto(
    string Name,
    decimal Quantity,
    decimal PaidPrice,
    string RemoteCode,
    string Comment,
    bool Mapped,
    IReadOnlyList<string>? Options = null);

public sealed record ExternalOrderCommandDto(
    string Kind,
    string Status,
    int Attempts,
    string Error,
    DateTime? PostedAtUtc,
    DateTime? FinishedAtUtc);
