namespace Pellenex.Application.Services.Ai;

/// <summary>
/// İçerik üretimi sağlayıcısının ayarları ve aylık kullanım özeti.
/// </summary>
public sealed record AiSettingsDto(
    string Provider,
    string Model,
    IReadOnlyList<string> Models,
    decimal MonthlyCapUsd,
    bool HasKey,
    string MaskedKey,
    string Month,
    int MonthRequests,
    long MonthInputTokens,
    long MonthOutputTokens,
    decimal MonthSpentUsd,
    bool CapReached,
    string Source = "raltetra");
