/*
 * Outcome of one migration run: applied scripts, error and failing script.
 */
namespace Pellenex.Persistence.Migrations;

public sealed record MigrationRunResult(
    bool Success,
    IReadOnlyList<string> ScriptsApplied,
    string? Error,
    string? FailedScript = null);
