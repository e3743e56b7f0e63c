namespace Pellenex.Application.Abstractions.Sync;

/// <summary>
/// One line of a count-and-amount numeric summary. <paramref name="Count"/> is in the line's own unit.<para/>
/// <paramref name="Key"/> is a stable identifier and <paramref name="Label"/> is the
/// user-visible string. The contract carries raw figures only; formatting is left to the renderer.
/// </summary>
public sealed record SyncSummaryLine(string Key, string Label, long Count, decimal Amount);
