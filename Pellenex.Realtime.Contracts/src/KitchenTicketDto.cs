/*
 * Immutable ticket record that carries its own item lines; TableId and ClosedAtUtc may be null.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Realtime.Contracts;

public sealed record KitchenTicketDto(
    Guid Id,
    Guid SaleId,
    Guid? TableId,
    string Number,
    string Station,
    string Status,
    DateTime OpenedAtUtc,
    DateTime? ClosedAtUtc,
    string? Note,
    IReadOnlyList<KitchenItemDto> Items);
