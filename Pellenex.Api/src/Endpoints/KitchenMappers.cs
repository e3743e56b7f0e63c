/*
 * Extension methods that copy kitchen domain objects (a ticket, a ticket item, and a service-queue
 * row) into API response records. When a ticket is mapped with its items, the ticket's course
 * number, service type and order number are passed down into every item response, so those item
 * fields come from the ticket.
 */
using System.Linq;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;

namespace Pellenex.Api.Endpoints;

internal static class KitchenMappers
{
    /// <summary>
    /// If items is null, the response's item list is null rather than empty. A RowVersion of 0 is
    /// sent as null, so an unsaved or unversioned row carries no version.
    /// </summary>
    public static KitchenTicketResponse ToResponse(this KitchenTicket ticket, IReadOnlyList<KitchenTicketItem>? items = null, string? stationName = null) =>
        new(
            ticket.Id, ticket.SaleId, ticket.TableId, ticket.Number, ticket.Station, ticket.Status,
            ticket.OpenedAtUtc, ticket.ClosedAtUtc, ticket.Note,
            items?.Select(i => i.ToResponse(ticket.CourseNo, ticket.ServiceType, ticket.OrderNo)).ToList(),
            stationName,
            ticket.RowVersion == 0 ? null : ticket.RowVersion,
            ticket.CourseNo is null ? null : ticket.CourseNo.Value,
            ticket.ServiceType,
            ticket.OrderNo);

    /// <summary>
    /// When an item is mapped on its own, courseNo, serviceType and orderNo stay null. Only the
    /// ticket mapping above fills them. A zero RowVersion and a missing SeatNo both become null.
    /// </summary>
    public static KitchenTicketItemResponse ToResponse(this KitchenTicketItem item,
        short? courseNo = null, string? serviceType = null, int? orderNo = null) =>
        new(
            item.Id, item.TicketId, item.SaleItemId, item.ProductId, item.ProductNameSnapshot,
            item.Quantity, item.Note, item.Status, item.PreparedAtUtc, item.LineNumber, item.ModifiersText,
            item.StartedAtUtc, item.ReadyAtUtc, item.PickedUpAtUtc, item.PickedUpBy,
            item.DeliveredAtUtc, item.DeliveredBy,
            item.VoidedQuantity, item.VoidReason, item.VoidedAtUtc, item.VoidedBy,
            item.RowVersion == 0 ? null : item.RowVersion,
            item.SeatNo is null ? null : item.SeatNo.Value,
            courseNo is null ? null : courseNo.Value,
            serviceType, orderNo);

    /// <summary>
    /// Flat projection of a queue row. A null CourseNo stays null and the other fields are copied
    /// as they are.
    /// </summary>
    public static KitchenServiceQueueItemResponse ToResponse(this KitchenServiceQueueRow row) =>
        new(row.ItemId, row.TicketId, row.TicketNumber, row.Station, row.SaleId, row.TableId,
            row.TableCode, row.TableName, row.ProductId, row.ProductName, row.Quantity, row.Note,
            row.LineNumber, row.Status, row.ReadyAtUtc, row.PickedUpBy, row.PickedUpByName,
            row.PickedUpAtUtc, row.CourseNo is null ? null : row.CourseNo.Value,
            row.ServiceType, row.OrderNo);
}
