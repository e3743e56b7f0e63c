/*
 * Reads the per-request user, POS session and tenant from the JWT claims on the current
 * HttpContext, falling back to PosSessionDefaults and the tenant registry. SessionClaims supplies
 * the shared parsing: a missing or non-GUID claim gives null, and a device token never yields a
 * user id. HttpContextPosSession lays request-lifetime overrides from its Set* methods over those
 * claims. HttpContextTenantContext resolves its registry entry again on every property read.
 */
using System.Security.Claims;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Domain.Common;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Auth;

/// <summary>"PosSession" bölümü: token şube taşımıyorsa kullanılan şube, depo ve mod.</summary>
public sealed class PosSessionDefaults
{
    public Guid WarehouseId { get; set; } = Guid.Parse("00000000-0000-0000-0000-000000000301");
    public Guid BranchId { get; set; } = Guid.Parse("00000000-0000-0000-0000-000000000401");
    /// <summary>
    /// Each HttpContextPosSession copies this as its initial Mode.
    /// </summary>
    public string Mode { get; set; } = "Bakkal";
}

internal static class SessionClaims
{
    /// <summary>Cihaz token'ının sub'ı kullanıcı değildir.</summary>
    public static Guid? UserId(ClaimsPrincipal? user) =>
        user?.FindFirst("token_use")?.Value != "device" && Guid.TryParse(user?.FindFirst("sub")?.Value, out var id) ? id : null;

    /// <summary>
    /// Returns null when the claim is absent, when there is no user, or when the value is not a
    /// GUID.
    /// </summary>
    public static Guid? GuidClaim(ClaimsPrincipal? user, string type) =>
        Guid.TryParse(user?.FindFirst(type)?.Value, out var id) ? id : null;
}

/// <summary>İsteğin JWT taleplerinden okunan kullanıcı.</summary>
public sealed class HttpContextCurrentUser(IHttpContextAccessor accessor) : ICurrentUser
{
    private ClaimsPrincipal? User => accessor.HttpContext?.User;

    public Guid? UserId => SessionClaims.UserId(User);

    public string Username => User?.FindFirst("name")?.Value ?? string.Empty;

    /// <summary>
    /// Parsing ignores case, and Enum.IsDefined is also required because TryParse accepts numeric
    /// strings that name no member; such values give null.
    /// </summary>
    public UserRole? Role =>
        Enum.TryParse<UserRole>(User?.FindFirst("role")?.Value, true, out var role) && Enum.IsDefined(role) ? role : null;

    /// <summary>
    /// A device token is authenticated but has no UserId, so it counts as not authenticated here.
    /// </summary>
    public bool IsAuthenticated => User?.Identity?.IsAuthenticated == true && UserId.HasValue;
}

/// <summary>İstek başına POS oturumu: kullanıcı, şube ve terminal token'dan; depo ve mod ayardan; Set* değerleri istek boyunca geçerli.</summary>
public sealed class HttpContextPosSession(IHttpContextAccessor accessor, IOptions<PosSessionDefaults> defaults) : IPosSession
{
    /// <summary>
    /// Values set through SetUser, SetWarehouse and SetBranch; null means fall back to the claims
    /// or the defaults.
    /// </summary>
    private Guid? _userId;
    private string? _displayName;
    private Guid? _warehouseId;
    private Guid? _branchId;
    private bool _cleared;

    private ClaimsPrincipal? User => accessor.HttpContext?.User;

    /// <summary>
    /// After Clear, UserId and DisplayName return null even though the token still carries sub and
    /// name; only SetUser lifts that.
    /// </summary>
    public Guid? UserId => _cleared ? null : _userId ?? SessionClaims.UserId(User);
    public string? DisplayName => _cleared ? null : _displayName ?? User?.FindFirst("name")?.Value;
    public Guid WarehouseId => _warehouseId ?? defaults.Value.WarehouseId;
    /// <summary>
    /// Branch precedence: an explicit SetBranch, then the token's branch_id claim, then the
    /// configured default.
    /// </summary>
    public Guid BranchId => _branchId ?? SessionClaims.GuidClaim(User, "branch_id") ?? defaults.Value.BranchId;
    public Guid? TerminalId => SessionClaims.GuidClaim(User, "terminal_id");
    public string Mode { get; set; } = defaults.Value.Mode;

    public void SetUser(Guid userId, string displayName)
    {
        _userId = userId;
        _displayName = displayName;
        _cleared = false;
    }

    public void SetWarehouse(Guid warehouseId) => _warehouseId = warehouseId;

    public void SetBranch(Guid branchId) => _branchId = branchId;

    /// <summary>
    /// Clear affects only the user; warehouse, branch and mode overrides stay in place.
    /// </summary>
    public void Clear()
    {
        _userId = null;
        _displayName = null;
        _cleared = true;
    }
}

/// <summary>
/// İsteğin kiracısı, sırayla: arka plan kapsamı (kiracı kodu), JWT <c>tenant_id</c>, <c>X-Tenant</c> başlığı (kod ya da id),
/// kayıtta tek kiracı varsa o. Bulunamazsa bağlantı dizesi okunurken hata verir.
/// </summary>
public sealed class HttpContextTenantContext(IHttpContextAccessor accessor, ITenantRegistry registry, IBackgroundTenantScope background) : ITenantContext
{
    /// <summary>
    /// Nothing is cached, so each access to TenantId, TenantName or a connection string queries the
    /// registry again.
    /// </summary>
    private TenantRegistryEntry? Entry
    {
        get
        {
            // A background tenant key wins over anything in the request, so code inside
            // IBackgroundTenantScope.Begin sees that tenant even during a request.
            if (!string.IsNullOrEmpty(background.CurrentTenantKey))
                return registry.ResolveByCode(background.CurrentTenantKey);
            var http = accessor.HttpContext;
            if (SessionClaims.GuidClaim(http?.User, "tenant_id") is { } id && id != Guid.Empty)
                return registry.Resolve(id);
            // The header is tried as a GUID first, then as a code. A header that resolves to
            // nothing returns null directly, without reaching the single-tenant fallback.
            if (http?.Request.Headers["X-Tenant"].ToString() is { Length: > 0 } header)
                return Guid.TryParse(header, out var headerId) ? registry.Resolve(headerId) : registry.ResolveByCode(header);
            // With exactly one registered tenant, a request carrying no tenant information uses
            // it; with zero or several, the result is null.
            return registry.All.Count == 1 ? registry.All[0] : null;
        }
    }

    /// <summary>
    /// TenantId and TenantName quietly fall back to empty values, while the connection strings
    /// throw through Required when no tenant is found.
    /// </summary>
    private TenantRegistryEntry Required => Entry ?? throw new InvalidOperationException("İstek için kiracı belirlenemedi.");

    public Guid TenantId => Entry?.TenantId ?? Guid.Empty;
    public string TenantName => Entry?.Name ?? string.Empty;
    public string LocalConnectionString => Required.LocalConnectionString;
    public string RemoteConnectionString => Required.RemoteConnectionString;
}
