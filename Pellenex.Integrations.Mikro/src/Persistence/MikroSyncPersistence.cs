/*
 * Two mutable data classes with public getters and setters: one records a sync run's kind,
 * trigger, status, timing and per-outcome counts, and the other tracks one export's status,
 * attempts, e-document state and returned identifiers.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using System.Data.Common;

namespace Pellenex.Integrations.Mikro.Persistence;

/// <summary>
/// A sync run.
/// </summary>
public sealed class MikroSyncRun
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    /// <summary>
    /// Kind, TriggerKind and Status default to empty strings, so a new instance never holds null in
    /// them.
    /// </summary>
    public string Kind { get; set; } = "";
    public string TriggerKind { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime StartedAtUtc { get; set; }
    public DateTime? FinishedAtUtc { get; set; }
    public int AddedCount { get; set; }
    public int UpdatedCount { get; set; }
    public int SkippedCount { get; set; }
    public int ErrorCount { get; set; }
    /// <summary>JSON array of the errors collected during the run.</summary>
    public string ErrorsJson { get; set; } = "[]";
}

/// <summary>
/// One row per sale export to Mikro.
/// </summary>
public sealed class MikroSalesExport
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public Guid RefId { get; set; }
    public Guid? SaleId { get; set; }
    public string? SaleNumber { get; set; }
    /// <summary>
    /// A new instance starts with kind "sale" and status "pending" unless these are set.
    /// </summary>
    public string Kind { get; set; } = "sale";
    public string Status { get; set; } = "pending";
    public string? MikroEvrakSeri { get; set; }

    public bool EdocRequested { get; set; }
    public string? EdocKind { get; set; }
    public string? EdocState { get; set; }
    public string? EdocNo { get; set; }
    public string? EdocEttn { get; set; }
    public string? EdocStatusText { get; set; }
    public string? EdocError { get; set; }
    public int EdocChecks { get; set; }
    public DateTime? EdocNextCheckUtc { get; set; }
    public decimal? GrandTotal { get; set; }

    /// <summary>
    /// Attempts starts at zero, and this class enforces no limit on it.
    /// </summary>
    public int Attempts { get; set; }
    public DateTime? NextAttemptAtUtc { get; set; }
    public string? LastError { get; set; }

    public string? MikroEvrakNo { get; set; }
    public string? MikroGuid { get; set; }
    public DateTime? SentAtUtc { get; set; }
    /// <summary>
    /// Unlike SentAtUtc, this is non-nullable, so it holds DateTime's default until assigned.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; }
}
