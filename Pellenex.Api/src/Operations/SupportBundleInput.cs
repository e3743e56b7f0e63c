namespace Pellenex.Api.Operations;

/// <summary>
/// Destek paketi oluşturmanın girdileri.
/// </summary>
public sealed record SupportBundleInput(
    string Source,
    SupportBundleOptions Options,
    string SettingsDirectory,
    IReadOnlyDictionary<string, object?> Versions,
    IReadOnlyDictionary<string, object?> Health,
    IReadOnlyList<string> Attachments);
