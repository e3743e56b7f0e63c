#nullable enable
namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Snapshot of kitchen tickets, stamped with <see cref="ProducedAtUtc"/>.
///
/// <para>
/// Delta fields keep the same envelope:
/// <list type="bullet">
///   <item><description><see cref="Cursor"/> is the watermark of this snapshot.</description></item>
///   <item><description><see cref="Full"/> is <c>true</c> when <see cref="Tickets"/> is the complete board; <c>false</c> when it is a delta.</description></item>
///   <item><description><see cref="RemovedTicketIds"/> lists tickets removed since the cursor.</description></item>
///   <item><description><see cref="BoardSinceUtc"/> is an optional board horizon.</description></item>
/// </list>
/// All delta fields have defaults, so a payload without them reads as a full snapshot.
/// </para>
/// </summary>
public sealed record KitchenSnapshotResponse(
    DateTime? ProducedAtUtc,
    IReadOnlyList<KitchenTicketResponse> Tickets,
    long? Cursor = null,
    bool Full = true,
    IReadOnlyList<Guid>? RemovedTicketIds = null,
    DateTime? BoardSinceUtc = null);
