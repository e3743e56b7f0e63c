/*
 * Exposes three support endpoints under a management-authorized route group: listing tickets,
 * creating a ticket, and updating this device's remote-access settings. Each POST handler
 * validates its request first and returns a 400 problem on the first failing rule. Only valid
 * requests reach RunAsync, which checks that support is enabled and that a license credential
 * exists before calling the cloud client. RunAsync then maps SupportCloudException codes to HTTP
 * problem responses through ToProblem. Because validation comes first, malformed input gets a 400
 * even when support is disabled.
 */
namespace Pellenex.Api.Support;

using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;

/// <summary>
/// Raltetra Destek uç noktalarının sunucu tarafı girdi kuralları.
/// </summary>
public static partial class SupportRules
{
    /// <summary>Raltetra Destek Kimliği: 6-16 harf, rakam ya da alt çizgi.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9_]{6,16}$")]
    public static partial Regex RemoteId();

    /// <summary>Gözetimsiz erişim şifresi: 16-64 harf ve rakam.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9]{16,64}$")]
    public static partial Regex Password();
}

public static class SupportEndpoints
{
    public static IEndpointRouteBuilder MapSupportEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/v1/support").RequireAuthorization("Management");

        // Listing has no input to validate, so it goes straight to the enabled and credential
        // checks.
        group.MapGet("/tickets", async (ISupportCloudClient cloud, IOptions<SupportOptions> options, CancellationToken ct) =>
            await RunAsync(options, cloud, async () => Results.Ok(await cloud.ListAsync(ct).ConfigureAwait(false))));

        group.MapPost("/tickets", (CreateSupportTicketRequest req, ISupportCloudClient cloud, IOptions<SupportOptions> options, CancellationToken ct) =>
        {
            if (req is null)
            {
                return Task.FromResult(Bad("İstek gövdesi gerekli."));
            }

            // Consent must be exactly true; a null or false value is rejected.
            if (req.Consent != true)
            {
                return Task.FromResult(Bad("Uzaktan bağlanma izni verilmeden destek talebi açılamaz."));
            }

            // The length check applies after trimming. For example, "  a  " counts as 1 character
            // and is rejected.
            var subject = (req.Subject ?? "").Trim();
            if (subject.Length is < 2 or > 120)
            {
                return Task.FromResult(Bad("Konu 2 ile 120 karakter arasında olmalı."));
            }

            // An empty or missing description is allowed; only the 2000-character upper bound is
            // enforced.
            var description = (req.Description ?? "").Trim();
            if (description.Length > 2000)
            {
                return Task.FromResult(Bad("Açıklama en çok 2000 karakter olabilir."));
            }

            if (!ValidRemoteId(req.RemoteId))
            {
                return Task.FromResult(Bad("Raltetra Destek kimliği geçersiz."));
            }

            var device = DeviceName(req.DeviceName);
            return RunAsync(options, cloud, async () =>
                Results.Ok(await cloud.CreateTicketAsync(subject, description, req.RemoteId!, device, ct).ConfigureAwait(false)));
        });

        group.MapPost("/device", (UpdateSupportDeviceRequest req, ISupportCloudClient cloud, IOptions<SupportOptions> options, CancellationToken ct) =>
        {
            // A null body and a missing Unattended value both produce this same 400.
            if (req?.Unattended is not { } unattended)
            {
                return Task.FromResult(Bad("Gözetimsiz erişim durumu gerekli."));
            }

            if (!ValidRemoteId(req.RemoteId))
            {
                return Task.FromResult(Bad("Raltetra Destek kimliği geçersiz."));
            }

            // Enabling unattended access requires a password matching the 16–64 alphanumeric rule.
            // Disabling it must come with no password, or an empty one.
            if (unattended && (req.Password is null || !SupportRules.Password().IsMatch(req.Password)))
            {
                return Task.FromResult(Bad("Gözetimsiz erişim için 16-64 karakterlik harf ve rakamdan oluşan şifre gerekli."));
            }

            if (!unattended && !string.IsNullOrEmpty(req.Password))
            {
                return Task.FromResult(Bad("Gözetimsiz erişim kapatılırken şifre gönderilmez."));
            }

            var device = DeviceName(req.DeviceName);
            return RunAsync(options, cloud, async () =>
                Results.Ok(await cloud.UpdateDeviceAsync(req.RemoteId!, unattended, unattended ? req.Password : null, device, ct).ConfigureAwait(false)));
        });

        return app;
    }

    /// <summary>
    /// Null fails explicitly; otherwise the whole string must match the pattern, which is anchored
    /// at both ends.
    /// </summary>
    private static bool ValidRemoteId(string? id) => id is not null && SupportRules.RemoteId().IsMatch(id);

    private static string DeviceName(string? name)
    {
        // Control characters are removed before trimming, so a name like "\tPC\n" becomes "PC".
        // Null becomes an empty string, and the result is cut to its first 64 characters.
        var ad = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return ad.Length <= 64 ? ad : ad[..64];
    }

    private static IResult Bad(string detail)
        => Results.Problem(detail: detail, statusCode: StatusCodes.Status400BadRequest, title: "Validation failed");

    /// <summary>
    /// The checks run in order: 503 if support is disabled, then 409 if no credential is present.
    /// Only SupportCloudException is converted to a problem response; any other exception
    /// propagates.
    /// </summary>
    private static async Task<IResult> RunAsync(
        IOptions<SupportOptions> options,
        ISupportCloudClient cloud,
        Func<Task<IResult>> work)
    {
        if (!options.Value.Enabled)
        {
            return Results.Problem(
                "Raltetra Destek bu kurulumda kapalı (Support:Enabled).",
                statusCode: StatusCodes.Status503ServiceUnavailable, title: "Service unavailable");
        }

        if (!cloud.HasCredential)
        {
            return Results.Problem(
                "Çevrimiçi lisans anahtarı bulunamadı. Destek talebi için lisansın çevrimiçi etkinleştirilmiş olması gerekir.",
                statusCode: StatusCodes.Status409Conflict, title: "Conflict");
        }

        try
        {
            return await work().ConfigureAwait(false);
        }
        catch (SupportCloudException ex)
        {
            return ToProblem(ex);
        }
    }

    /// <summary>
    /// Raltetra hatasını koduna göre problem yanıtına çevirir; hatanın iletisi varsa çoğu durumda o gösterilir.
    /// </summary>
    public static IResult ToProblem(SupportCloudException ex)
    {
        // A blank message counts as no message, so each case falls back to its fixed text.
        var detay = string.IsNullOrWhiteSpace(ex.Message) ? null : ex.Message;
        // For "ag" and "yapilandirma", any message is ignored. For "yetkisiz" or "lisans_pasif",
        // the message is appended to a fixed prefix, so "x" yields 409 "Lisans doğrulanamadı: x".
        // Unknown codes map to 502.
        var (statik, metin) = ex.Code switch
        {
            "ag" => (StatusCodes.Status502BadGateway,
                "Raltetra'e ulaşılamadı. İnternet bağlantısını kontrol edip tekrar deneyin."),
            "cok_istek" => (StatusCodes.Status429TooManyRequests,
                detay ?? "Çok fazla istek. Biraz sonra tekrar deneyin."),
            "yetkisiz" or "lisans_pasif" => (StatusCodes.Status409Conflict,
                "Lisans doğrulanamadı" + (detay is null ? "." : ": " + detay)),
            "sifre_kapali" => (StatusCodes.Status503ServiceUnavailable,
                detay ?? "Gözetimsiz erişim şu an kullanılamıyor."),
            "yapilandirma" => (StatusCodes.Status503ServiceUnavailable,
                "Raltetra Destek adresi yapılandırılmamış."),
            "onay_yok" or "gecersiz_istek" => (StatusCodes.Status400BadRequest,
                detay ?? "İstek geçersiz."),
            "cihaz_siniri" => (StatusCodes.Status409Conflict,
                detay ?? "Bu lisansta çok fazla destek cihazı kayıtlı."),
            _ => (StatusCodes.Status502BadGateway,
                detay ?? "Raltetra isteği tamamlayamadı."),
        };
        return Results.Problem(detail: metin, statusCode: statik, title: "Raltetra Destek");
    }
}
