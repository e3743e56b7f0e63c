using System.Security.Claims;
using Pellenex.Api.Endpoints;

namespace Pellenex.Api.Auth;

/// <summary>Yetki politikası adları.</summary>
public static class AuthorizationSetup
{
    /// <summary>Manager ve Admin rolleri.</summary>
    public const string ManagementPolicyName = "Management";
}

/// <summary>Uç noktayı <c>cap:</c> yetkinlik politikasına bağlar.</summary>
public static class CapabilityEndpointExtensions
{
    public static TBuilder RequireCapability<TBuilder>(this TBuilder builder, string capability)
        where TBuilder : IEndpointConventionBuilder =>
        builder.RequireAuthorization("cap:" + capability);
}

/// <summary>
/// Yönetici PIN onayı (step-up): oturumun rolü gerçek rolünden (<c>real_role</c>) düşükse ve gerçek rol
/// Manager/Admin ise, yasak yanıtı yerine PIN isteği döner.
/// </summary>
public static class StepUp
{
    public static bool IsPinRequired(ClaimsPrincipal user) =>
        user.Identity?.IsAuthenticated == true
        && user.FindFirst("real_role")?.Value is { } realRole
        && realRole != user.FindFirst("role")?.Value
        && realRole is "Manager" or "Admin";

    public static IResult PinRequiredResult() => Results.Problem(
        detail: "Bu işlem için yönetici PIN onayı gerekli.",
        statusCode: StatusCodes.Status403Forbidden,
        title: "Forbidden",
        type: "pin_required",
        extensions: new Dictionary<string, object?> { ["stepUpPath"] = AuthEndpoints.StepUpPath });
}
