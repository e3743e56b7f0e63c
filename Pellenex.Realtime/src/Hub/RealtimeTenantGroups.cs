using System.Security.Claims;
using Microsoft.Extensions.Configuration;

namespace Pellenex.Realtime.Hub;

/// <summary>
/// SignalR hub'ında tenant grup adı + bağlantının tenant'ını çözer.
/// <see cref="PellenexHub"/> her connection'ı kendi tenant grubuna ekler.
///
/// ÇÖZÜNÜRLÜK: 1) bağlantının <c>tenant_id</c> claim'i varsa;
/// 2) yoksa <c>Tenant:TenantId</c> (tek-tenant kurulumu). Claim'li
/// bir bağlantı yalnız kendi tenant grubunu duyar.
/// </summary>
public static class RealtimeTenantGroups
{
    /// <summary>Tenant'ın SignalR grup adı.</summary>
    public static string GroupName(Guid tenantId) => $"tenant:{tenantId:D}";

    /// <summary>Bağlantı için varsayılan tenant (Tenant:TenantId bind'i).</summary>
    public static Guid DefaultTenant(IConfiguration? configuration)
    {
        var raw = configuration?["Tenant:TenantId"];
        // Null configuration, a missing key or non-Guid text all yield Guid.Empty.
        return Guid.TryParse(raw, out var id) ? id : Guid.Empty;
    }

    /// <summary>
    /// Bağlantının tenant'ı: <c>tenant_id</c> claim'i (geçerli ve
    /// boş-olmayan) > <see cref="DefaultTenant"/>.
    /// </summary>
    public static Guid ForConnection(ClaimsPrincipal? user, IConfiguration? configuration)
    {
        // Only the first tenant_id claim is read.
        var claim = user?.FindFirst("tenant_id")?.Value;
        // A claim holding Guid.Empty counts as absent and falls back to the default, rather than
        // selecting the empty group itself.
        if (Guid.TryParse(claim, out var id) && id != Guid.Empty)
            return id;
        return DefaultTenant(configuration);
    }
}
