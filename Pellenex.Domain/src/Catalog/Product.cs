/*
 * Catalog product entity stored in the products table, with identity and audit fields coming from
 * EntityBase and the attributes that drive pricing, tax, weighing and POS display.
 */
using Pellenex.Domain.Common;

namespace Pellenex.Domain.Catalog;

public sealed class Product : EntityBase
{
    public string Sku { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? ManufacturerCode { get; set; }
    public string? Brand { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? PanelId { get; set; }
    public Guid UnitId { get; set; }
    public Guid TaxId { get; set; }
    public bool IsWeighted { get; set; }
    public string? PluCode { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsFixedPrice { get; set; }
    /// <summary>
    /// Starts at 1; SetImageVersionAsync overwrites it with whatever value the caller passes.
    /// </summary>
    public int ImageVersion { get; set; } = 1;
    public decimal? LastPurchasePrice { get; set; }
    public string ConsumptionPolicy { get; set; } = "below_limit";
    public int? FiscalSectionNo { get; set; }
    /// <summary>
    /// A non-null value keeps the product out of the POS, management and CSV listings.
    /// </summary>
    public string? SystemKind { get; set; }
}
