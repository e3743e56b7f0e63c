namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// One cash-drawer open in the report window, attributed to the operator.
/// </summary>
public sealed class DrawerOpenRow
{
    public Guid Id { get; set; }
    public DateTime OpenedAtUtc { get; set; }
    /// <summary>
    /// Reason is never null by default, while the free-text Note is optional.
    /// </summary>
    public string Reason { get; set; } = string.Empty;
    /// <summary>Cashier-stated justification.</summary>
    public string? Note { get; set; }
    public Guid UserId { get; set; }
    public string? UserName { get; set; }
    public string? TerminalName { get; set; }
}
