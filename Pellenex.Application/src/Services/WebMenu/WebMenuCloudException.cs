namespace Pellenex.Application.Services.WebMenu;

/// <summary>A non‑2xx answer from the Web Menu cloud (stable <c>code</c> + <c>message</c> +
/// HTTP status). Thrown by <see cref="IWebMenuCloudClient"/>; the settings page / orchestration
/// turn it into operator text via
/// <see cref="WebMenuPublisher.Describe"/>. Codes that need special UI: <c>ad_kullanimda</c>,
/// <c>ad_gecersiz</c>, <c>ad_ayrilmis</c>, <c>lisans_pasif</c>, <c>kapali</c>,
/// <c>yetkisiz</c>, <c>cok_istek</c>.</summary>
public sealed class WebMenuCloudException : Exception
{
    public WebMenuCloudException(string code, string message, int http) : base(message)
    {
        Code = code;
        Http = http;
    }

    /// <summary>
    /// Describe switches on this exact, case-sensitive code. An unknown code falls back to Message,
    /// or to the Http status when the message is blank.
    /// </summary>
    public string Code { get; }

    public int Http { get; }
}
