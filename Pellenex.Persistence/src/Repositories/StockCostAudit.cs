using Pellenex.Domain.Common;

namespace Pellenex.Persistence.Repositories;

/// <summary>Fire (<see cref="Repositories.StockWasteRepository"/>) ve üretim (<see cref="Repositories.ProductionRunRepository"/>) kayıtlarının
/// ortak denetim alanlarını (<see cref="EntityBase"/>) doldurur: Id boşsa yeni Id, TenantId, CreatedAtUtc boşsa şimdi, UpdatedAtUtc, IsDeleted=false, RowVersion=0.</summary>
internal static class StockCostAudit
{
    /// <summary>
    /// An Id and CreatedAtUtc set by the caller are kept. TenantId, UpdatedAtUtc, IsDeleted and
    /// RowVersion are always overwritten, so a reused entity is reset to a live row at version 0.
    /// </summary>
    public static void Fill(EntityBase entity, Guid tenantId, DateTime nowUtc)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = tenantId;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = nowUtc;
        entity.UpdatedAtUtc = nowUtc;
        entity.IsDeleted = false;
        entity.RowVersion = 0;
    }
}
