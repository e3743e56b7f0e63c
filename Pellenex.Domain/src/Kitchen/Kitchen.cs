using Pellenex.Domain.Common;

namespace Pellenex.Domain.Kitchen;

/// <summary>Kitchen line status, stored as its member name; a voided line is Voided.</summary>
public enum KitchenItemStatus
{
    Pending,
    Preparing,
    Ready,
    PickedUp,
    Served,
    Voided,
}

/// <summary>Kitchen ticket status, stored as its member name and rolled up from the line statuses.</summary>
public enum KitchenTicketStatus
{
    Open,
    Ready,
    Delivered,
    Cancelled,
}

/// <summary>Order and display names of kitchen statuses: new &lt; Preparing &lt; Ready &lt; PickedUp &lt; Served; cancelled lines rank last.</summary>
public static class KitchenStatusRules
{
    public static int Rank(KitchenItemStatus status) => status switch
    {
        KitchenItemStatus.Preparing => 1,
        KitchenItemStatus.Ready => 2,
        KitchenItemStatus.PickedUp => 3,
        KitchenItemStatus.Served => 4,
        KitchenItemStatus.Voided => 5,
        _ => 0,
    };

    public static bool IsReadyOrLater(KitchenItemStatus status) => Rank(status) >= Rank(KitchenItemStatus.Ready);

    /// <summary>Cancelled lines are ignored; no live line gives Cancelled (Open when there are no lines).</summary>
    public static KitchenTicketStatus ComputeTicketStatus(IEnumerable<KitchenItemStatus> statuses)
    {
        var all = statuses.ToList();
        var live = all.Where(s => Rank(s) < 5).ToList();
        if (live.Count == 0) return all.Count == 0 ? KitchenTicketStatus.Open : KitchenTicketStatus.Cancelled;
        if (live.All(s => Rank(s) == 4)) return KitchenTicketStatus.Delivered;
        return live.All(IsReadyOrLater) ? KitchenTicketStatus.Ready : KitchenTicketStatus.Open;
    }

    public static string DisplayName(KitchenItemStatus status) => status switch
    {
        KitchenItemStatus.Preparing => "Hazırlanıyor",
        KitchenItemStatus.Ready => "Hazır",
        KitchenItemStatus.PickedUp => "Servise alındı",
        KitchenItemStatus.Served => "Teslim edildi",
        KitchenItemStatus.Voided => "İptal",
        _ => "Sırada",
    };
}

/// <summary>Kitchen ticket of a sale; new tickets are Open. The repository sets TenantId and the timestamps on insert.</summary>
public sealed class KitchenTicket : EntityBase
{
    public Guid SaleId { get; set; }
    public Guid BranchId { get; set; }
    public Guid? TableId { get; set; }
    public string Number { get; set; } = string.Empty;
    public string? Station { get; set; }
    public KitchenTicketStatus Status { get; set; }
    public DateTime OpenedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public string? Note { get; set; }
    public short? CourseNo { get; set; }
    public int? OrderNo { get; set; }
    public string? ServiceType { get; set; }
    public Guid? AppendRequestId { get; set; }
    public Guid? MovedFromTicketId { get; set; }
}

/// <summary>Line of a kitchen ticket with per-stage timestamps and actors.</summary>
public sealed class KitchenTicketItem : EntityBase
{
    public Guid TicketId { get; set; }
    public Guid SaleItemId { get; set; }
    public int LineNumber { get; set; }
    public Guid ProductId { get; set; }
    public string ProductNameSnapshot { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal VoidedQuantity { get; set; }
    public string? Note { get; set; }
    public string? ModifiersText { get; set; }
    public short? SeatNo { get; set; }
    public KitchenItemStatus Status { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? ReadyAtUtc { get; set; }
    public DateTime? PreparedAtUtc { get; set; }
    public DateTime? PickedUpAtUtc { get; set; }
    public Guid? PickedUpBy { get; set; }
    public DateTime? DeliveredAtUtc { get; set; }
    public Guid? DeliveredBy { get; set; }
    public DateTime? VoidedAtUtc { get; set; }
    public Guid? VoidedBy { get; set; }
    public string? VoidReason { get; set; }
}

/// <summary>Kitchen station; new stations default to active.</summary>
public sealed class KitchenStation : EntityBase
{
    public Guid BranchId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public bool IsDefault { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>Routes a product or a category to a kitchen station.</summary>
public sealed class KitchenRoutingRule : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid? ProductId { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid StationId { get; set; }
}

/// <summary>Floor-plan table; new tables default to active.</summary>
public sealed class Table : EntityBase
{
    public Guid BranchId { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string Section { get; set; } = string.Empty;
    public int Capacity { get; set; }
    public int? PosX { get; set; }
    public int? PosY { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>Guest visit at a table; Status is text ("Open", "Closed"), IsOpen reads it.</summary>
public sealed class TableVisit : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid TableId { get; set; }
    public Guid? SaleId { get; set; }
    public int? GuestCount { get; set; }
    public Guid? WaiterUserId { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime OpenedAtUtc { get; set; }
    public Guid? OpenedBy { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public Guid? ClosedBy { get; set; }
    public string? CloseReason { get; set; }
    public bool IsOpen => Status == "Open";
}

/// <summary>Table joined to a visit (table group member).</summary>
public sealed class TableVisitTable : EntityBase
{
    public Guid VisitId { get; set; }
    public Guid TableId { get; set; }
    public bool IsPrimary { get; set; }
    public DateTime JoinedAtUtc { get; set; }
    public Guid? JoinedBy { get; set; }
}

/// <summary>Waiter change on a visit.</summary>
public sealed class TableVisitWaiterAssignment : EntityBase
{
    public Guid VisitId { get; set; }
    public Guid? PreviousWaiterUserId { get; set; }
    public Guid? NewWaiterUserId { get; set; }
    public Guid? AssignedBy { get; set; }
    public Guid? DeviceId { get; set; }
    public DateTime AssignedAtUtc { get; set; }
}

/// <summary>Read model: an active table of a visit joined with the table and the visit.</summary>
public sealed class TableVisitMembership
{
    public Guid VisitId { get; set; }
    public Guid TableId { get; set; }
    public bool IsPrimary { get; set; }
    public Guid PrimaryTableId { get; set; }
    public Guid BranchId { get; set; }
    public string TableCode { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public int? TableCapacity { get; set; }
    public DateTime JoinedAtUtc { get; set; }
}
