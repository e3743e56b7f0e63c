namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Bir yazıcının sunucu tarafında tutulan sağlık durumu (tek yazıcı kaydı).
/// </summary>
public sealed record PrinterHealthEntry(
    Guid PrinterId,
    Guid TenantId,
    Guid BranchId,
    string Name,
    int ConsecutiveFailures,
    bool IsDown,
    DateTime? DownSinceUtc,
    string? LastError,
    DateTime? LastProbeUtc);
