namespace Pellenex.Application.Operations;

/// <summary>
/// İstemci sürüm uyumluluk kararı.
/// </summary>
public sealed record ClientCompatibilityDecision(bool Allowed, string? App, string? ClientVersion, string? MinVersion)
{
    /// <summary>
    /// Uyumlu (geçiş) karar.
    /// </summary>
    public static readonly ClientCompatibilityDecision Pass = new(true, null, null, null);

    /// <summary>
    /// İstemciye gösterilecek uyumsuzluk mesajı; uyumluysa <see langword="null" />.
    /// </summary>
    public string? Message =>
        Allowed ? null : $"Bu uygulama sürümü sunucuyla uyumlu değil. Lütfen güncelleyin: en az {MinVersion}";
}
