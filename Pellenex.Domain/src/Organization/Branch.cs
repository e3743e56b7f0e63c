using Pellenex.Domain.Common;

namespace Pellenex.Domain.Organization;

/// <summary>A branch (şube) of the tenant; one is the default.</summary>
public sealed class Branch : EntityBase
{
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
}
