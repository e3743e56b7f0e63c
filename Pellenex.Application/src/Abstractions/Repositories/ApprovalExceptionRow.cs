namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>A time-bounded permission grant a cashier or manager used inside the window.</summary>
public sealed class ApprovalExceptionRow
{
    public Guid ApprovalId { get; set; }
    /// <summary>
    /// Both user ids are required, and only their resolved names may be null.
    /// </summary>
    public Guid ApproverUserId { get; set; }
    public string? ApproverName { get; set; }
    public string Capability { get; set; } = string.Empty;
    /// <summary>Null for sale-less grants.</summary>
    public Guid? SaleId { get; set; }
    /// <summary>
    /// Null whenever no sale number was resolved.
    /// </summary>
    public string? SaleNumber { get; set; }
    public Guid RequestedBy { get; set; }
    public string? RequestedByName { get; set; }
    public DateTime UsedAtUtc { get; set; }
}
