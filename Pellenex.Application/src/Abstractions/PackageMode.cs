namespace Pellenex.Application.Abstractions;

/// <summary>How a license package operates.</summary>
public enum PackageMode
{
    /// <summary>
    /// Offline is zero, so an unset mode defaults to Offline.
    /// </summary>
    Offline = 0,
    Online = 1,
    Sync = 2,
}
