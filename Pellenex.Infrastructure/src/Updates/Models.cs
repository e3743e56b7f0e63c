namespace Pellenex.Infrastructure.Updates;

/// <summary>Güncelleme durumunun anlık görünümü.</summary>
public sealed record UpdateSnapshot(
    string CurrentVersion,
    UpdateAvailableInfo? Available,
    UpdateState State,
    int? Progress,
    DateTime? LastCheckedAt,
    string? LastError,
    UpdatePendingInfo? Pending,
    string? Deferred);

/// <summary>Rapor durumu.</summary>
public sealed record UpdateReportState(
    string State,
    string? LastError,
    DateTime? LastAttemptAt,
    string? RequestId);
