namespace Pellenex.Integrations.Trendyol.Client;

/// <summary>
/// TYE istemci ayarları — appsettings <c>Trendyol</c> bölümü.
/// Host adları: üretim <c>api.tgoapis.com</c>, staging <c>stageapi.tgoapis.com</c> — url'yi <see cref="ResolveBaseUrl"/> kurar.
/// </summary>
public sealed class TrendyolOptions
{
    public const string ProdBaseUrl = "https://api.tgoapis.com/integrator/";
    public const string StageBaseUrl = "https://stageapi.tgoapis.com/integrator/";

    /// <summary>
    /// Opsiyonel tam-URL geçersiz kılma. Boşsa ortama göre
    /// <see cref="ProdBaseUrl"/>/<see cref="StageBaseUrl"/> kullanılır.
    /// </summary>
    public string? BaseUrlOverride { get; set; }

    /// <summary>Verilen ortam için geçerli temel URL (trailing <c>/</c>): <see cref="BaseUrlOverride"/> varsa o, yoksa env'e göre Prod/Stage.</summary>
    public string ResolveBaseUrl(string? environment)
    {
        // A non-blank override wins over the environment. Any environment other than "stage"
        // (case-insensitive), including null, selects ProdBaseUrl.
        var u = !string.IsNullOrWhiteSpace(BaseUrlOverride)
            ? BaseUrlOverride.Trim()
            : string.Equals(environment, "stage", StringComparison.OrdinalIgnoreCase) ? StageBaseUrl : ProdBaseUrl;
        // Relative paths resolve under the base only when it ends with '/'; without it, the last
        // path segment would be replaced.
        return u.EndsWith('/') ? u : u + '/';
    }

    /// <summary>Paket poll aralığı; varsayılan 20 sn.</summary>
    public int PollIntervalSeconds { get; set; } = 20;
}

/// <summary>TYE kimlik bilgileri; metin hâlinde gizli alanlar gösterilmez.</summary>
public sealed record TrendyolConnection(string BaseUrl, string SupplierId, string ApiKey, string ApiSecret, string? ExecutorEmail)
{
    /// <summary>
    /// The API key, secret and ExecutorEmail are kept out of the text form.
    /// </summary>
    public override string ToString() => $"TrendyolConnection({BaseUrl}, {SupplierId}, ***)";
}
