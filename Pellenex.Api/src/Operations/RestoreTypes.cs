/*
 * Immutable records for restore outcomes: the runner writes RestoreResult through the store, and
 * Status maps it onto RestoreStatusResponse.
 */
namespace Pellenex.Api.Operations;

/// <summary>Geri yükleme sonucu — <c>Succeeded</c> veya <c>Failed</c>.</summary>
public sealed record RestoreResult(string State, string? RestoreId, string Message, DateTime CompletedAtUtc, string? SafetyBackupFile);

/// <summary>Geri-yükleme durum yanıtı.</summary>
public sealed record RestoreStatusResponse(string State, string? RestoreId, string? Message, DateTime? CompletedAtUtc);

public sealed record RestoreAccepted(string RestoreId, string SafetyBackupFile, bool RestartScheduled, string Message);
