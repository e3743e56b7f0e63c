namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>A failed or reprinted kitchen ticket (not a perfect one-shot).</summary>
public sealed class ReprintExceptionRow
{
    public string Kind { get; set; } = string.Empty;
    public Guid PrintJobId { get; set; }
    public string? StationCode { get; set; }
    public string? TicketNumber { get; set; }
    public string? Reason { get; set; }
    /// <summary>Ticket copy number (1 = original).</summary>
    public int CopyNumber { get; set; }
    /// <summary>
    /// Nullable, so CreatedByName can be null too.
    /// </summary>
    public Guid? CreatedBy { get; set; }
    public string? CreatedByName { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
