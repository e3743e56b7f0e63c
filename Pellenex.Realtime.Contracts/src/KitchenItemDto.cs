/*
 * Immutable record for one item line, linked to its ticket through TicketId.
 */
using System;

namespace Pellenex.Realtime.Contracts;

public sealed record KitchenItemDto(
    Guid Id,
    Guid TicketId,
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    string? Note,
    string Status,
    int LineNumber);
