namespace Pellenex.Domain.Common;

/// <summary>Base of every table entity: id, tenant, audit fields, soft delete and row version; the repository fills them on insert.</summary>
public abstract class EntityBase
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public Guid? CreatedBy { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public Guid? UpdatedBy { get; set; }
    public bool IsDeleted { get; set; }
    public long RowVersion { get; set; }
}
