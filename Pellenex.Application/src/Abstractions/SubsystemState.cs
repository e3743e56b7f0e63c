namespace Pellenex.Application.Abstractions;

/// <summary>A background subsystem's last observed state. <see cref="Unknown"/> stands for a subsystem that has not
/// reported yet.</summary>
public sealed record SubsystemState(bool Ok, string? Error = null)
{
    /// <summary>
    /// Ok is false, so a subsystem that has not reported counts as failing.
    /// </summary>
    public static readonly SubsystemState Unknown = new(false, "henüz başlatılmadı");
}
