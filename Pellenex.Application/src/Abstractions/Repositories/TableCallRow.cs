/*
 * Mutable row for one table call, holding its branch, table and visit ids, its kind and status,
 * and optional acknowledgement details.
 */
using System;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// A staff call raised from an occupied table.
/// </summary>
public sealed class TableCallRow
{
    public Guid    Id                 { get; set; }
    public Guid    BranchId           { get; set; }
    public Guid    TableId            { get; set; }
    public string? TableCode          { get; set; }
    public string? TableName          { get; set; }
    public Guid    VisitId            { get; set; }
    /// <summary>
    /// Kind and Status start as "Call" and "Open" when not assigned, so a newly constructed row
    /// reads as an open call.
    /// </summary>
    public string  Kind               { get; set; } = "Call";
    public string  Status             { get; set; } = "Open";
    public DateTime CreatedAtUtc      { get; set; }
    /// <summary>
    /// The acknowledgement fields are nullable and stay null until assigned.
    /// </summary>
    public Guid?   AcknowledgedBy     { get; set; }
    public string? AcknowledgedByName { get; set; }
    public DateTime? AcknowledgedAtUtc { get; set; }
}
