namespace Pellenex.Application.Fiscal.Tsm;

/// <summary>
/// TÜGEM (TSM) driver options, bound from the <c>Fiscal:Tsm</c> section. No secrets live here: the TSM
/// e-posta/parola are per-branch (saved from the OKC screen, password protected at rest), because the
/// tax minder records whoever submits the order as the legal seller.
/// </summary>
public sealed class TsmOptions
{
    /// <summary>
    /// Configuration section these options bind from.
    /// </summary>
    public const string SectionName = "Fiscal:Tsm";

    /// <summary>TSM portal origin. Overridable for tests.</summary>
    public string BaseUrl { get; set; } = "https://tsmtest.inpos.com.tr";

    /// <summary>
    /// Same value as the default BaseUrl.
    /// </summary>
    public const string TestBaseUrl = "https://tsmtest.inpos.com.tr";

    /// <summary>FLOOR between poll ticks; the effective interval is never below 3 s.</summary>
    public int PollIntervalSeconds { get; set; } = 3;

    /// <summary>
    /// Zero, negative, or small settings all give 3 s. Example: PollIntervalSeconds = 1 gives a 3 s
    /// interval.
    /// </summary>
    public TimeSpan PollInterval => TimeSpan.FromSeconds(Math.Max(3, PollIntervalSeconds));

    /// <summary>Disable the background sync worker (tests / one-shot tools).</summary>
    public bool WorkerEnabled { get; set; } = true;

    /// <summary>Check cadence of the background worker loop, in seconds.</summary>
    public int WorkerTickSeconds { get; set; } = 1;
}
