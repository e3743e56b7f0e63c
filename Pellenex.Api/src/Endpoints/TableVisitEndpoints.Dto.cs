using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions.Repositories;

namespace Pellenex.Api.Endpoints;

public static partial class TableVisitEndpoints
{
    /// <summary>Ziyaret satırının yanıtı; HasSale adisyon bağlıysa true.</summary>
    private static TableVisitDto ToDto(TableVisitRow r) => new(
        r.Id, r.BranchId, r.TableId, r.TableCode, r.TableName, r.TableCapacity, r.SaleId, r.SaleId.HasValue,
        r.SaleStatus, r.GuestCount, r.WaiterUserId, r.WaiterName, r.Status, r.OpenedAtUtc, r.OpenedBy,
        r.ClosedAtUtc, r.ClosedBy, r.CloseReason, r.RowVersion, r.PrimaryTableId, r.GroupTableIds, r.GroupLabel);
}
