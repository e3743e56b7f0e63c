namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Reporting row for one playlist slot: a screen content scheduled on
/// one display target, with seconds-to-hold and sort order.</summary>
public sealed class ScreenPlaylistRow
{
    public Guid Id { get; set; }

    public Guid ContentId { get; set; }

    /// <summary>'customer_display' | 'cover'.</summary>
    public string Target { get; set; } = "customer_display";

    /// <summary>
    /// Slots are ordered by this value.
    /// </summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// A new slot holds for 10 seconds unless set.
    /// </summary>
    public int DurationSeconds { get; set; } = 10;

    /// <summary>
    /// Slots start enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    // ── Menuboard Playlist — daypart scheduling ───────────────────────────

    /// <summary>UTC calendar date of first eligibility (nullable = no lower bound).</summary>
    public string? StartDate { get; set; }

    /// <summary>UTC calendar date of last eligibility (nullable = no upper bound).</summary>
    public string? EndDate { get; set; }

    /// <summary>UTC time-of-day window start, HH:mm, inclusive (nullable = no lower bound).</summary>
    public string? StartTime { get; set; }

    /// <summary>UTC time-of-day window end, HH:mm, inclusive (nullable = no upper bound).</summary>
    public string? EndTime { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}
