using Pellenex.Domain.Common;

namespace Pellenex.Domain.Reservations;

/// <summary>A table reservation; seating it opens a table visit (VisitId). EndsAtUtc is StartsAtUtc plus DurationMinutes.</summary>
public sealed class Reservation : EntityBase
{
    public Guid BranchId { get; set; }
    public int PartySize { get; set; }
    public DateTime StartsAtUtc { get; set; }
    public int DurationMinutes { get; set; }
    public DateTime EndsAtUtc => StartsAtUtc.AddMinutes(DurationMinutes);
    public string CustomerName { get; set; } = string.Empty;
    public string? CustomerPhone { get; set; }
    public string? Note { get; set; }
    public ReservationStatus Status { get; set; }
    public Guid? VisitId { get; set; }
    public Guid? ConflictAcknowledgedBy { get; set; }
    public DateTime? ConflictAcknowledgedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public DateTime? PiiErasedAtUtc { get; set; }
}

/// <summary>Reservation states, stored by name (Completed is set by SQL when the visit closes).</summary>
public enum ReservationStatus { Booked, Seated, Completed, NoShow, Cancelled }

/// <summary>A walk-in party waiting for a table; seating it opens a table visit (VisitId).</summary>
public sealed class WaitlistEntry : EntityBase
{
    public Guid BranchId { get; set; }
    public int PartySize { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string? CustomerPhone { get; set; }
    public string? Note { get; set; }
    public int? QuotedWaitMinutes { get; set; }
    public WaitlistStatus Status { get; set; }
    public Guid? VisitId { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public DateTime? PiiErasedAtUtc { get; set; }
}

/// <summary>Waitlist states, stored by name.</summary>
public enum WaitlistStatus { Waiting, Seated, Left, Cancelled }
