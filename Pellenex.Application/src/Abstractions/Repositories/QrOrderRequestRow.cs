namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>One row from qr_order_requests, minus the audit-only fields the worker doesn't need.</summary>
public sealed class QrOrderRequestRow
{
    public Guid Id { get; set; }
    /// <summary>
    /// Non-nullable Guids: if never assigned they stay Guid.Empty rather than null.
    /// </summary>
    public Guid BranchId { get; set; }
    public Guid TableId { get; set; }
    /// <summary>
    /// Denormalised table display fields. <c>TableCode</c> is the
    /// human-readable code (e.g. "T001"); <c>TableName</c> is the
    /// floor-plan label (e.g. "Veranda stoli"). Both may be null.
    /// </summary>
    public string? TableCode { get; set; }
    public string? TableName { get; set; }
    public Guid VisitId { get; set; }
    /// <summary>
    /// JSON array of <c>{ productId, quantity, prepState, comment? }</c>.
    /// </summary>
    public string LinesJson { get; set; } = "[]";
    public bool AcceptHold { get; set; }
    /// <summary>Pending=queued but unconfirmed by staff; Failed=retryable.</summary>
    public string Status { get; set; } = "Pending";
    /// <summary>Staff user that confirmed / rejected this row.</summary>
    public Guid? DecidedBy { get; set; }
    /// <summary>Set when status transitions out of Pending.</summary>
    public DateTime? DecidedAtUtc { get; set; }
    /// <summary>Optional rejection note shown to the customer on the rejected screen.</summary>
    public string? RejectReason { get; set; }
    /// <summary>
    /// Nullable, so a row can exist without a linked sale. Readers must handle null.
    /// </summary>
    public Guid? SaleId { get; set; }
    /// <summary>
    /// A plain DateTime does not enforce UTC, so writers must supply UTC values.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
}
