using Pellenex.Domain.Common;

namespace Pellenex.Domain.Catalog;

/// <summary>A product barcode; PackQuantity is how many units one scan stands for.</summary>
public sealed class Barcode : EntityBase
{
    public Guid ProductId { get; set; }
    public string Code { get; set; } = string.Empty;
    public decimal PackQuantity { get; set; }
    public bool IsPrimary { get; set; }
}

/// <summary>Product category; ParentId is null for a top-level category.</summary>
public sealed class Category : EntityBase
{
    public string? Name { get; set; }
    public Guid? ParentId { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>A POS product panel (tab of product buttons).</summary>
public sealed class ProductPanel : EntityBase
{
    public string? Name { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>Tax rate; IsInclusive means prices already contain the tax.</summary>
public sealed class Tax : EntityBase
{
    public string? Name { get; set; }
    public string? Code { get; set; }
    public decimal Rate { get; set; }
    public bool IsInclusive { get; set; }
}

/// <summary>Unit of measure.</summary>
public sealed class Unit : EntityBase
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Decimals { get; set; }
    public bool AllowsFractional { get; set; }
}

/// <summary>Stock warehouse; one per tenant is the default.</summary>
public sealed class Warehouse : EntityBase
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>Price list; prices are kept per list.</summary>
public sealed class PriceList : EntityBase
{
    public string? Name { get; set; }
    public string Currency { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>A product price in a list, valid from ValidFromUtc up to (excluding) ValidToUtc; null ValidToUtc never ends.</summary>
public sealed class Price : EntityBase
{
    public Guid ProductId { get; set; }
    public Guid PriceListId { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public DateTime ValidFromUtc { get; set; }
    public DateTime? ValidToUtc { get; set; }
}

/// <summary>Time-window discount rule on a product or a category; RuleScope follows which of the two is set.</summary>
public sealed class TimedPriceRule : EntityBase
{
    public string Name { get; set; } = string.Empty;
    public int DaysMask { get; set; }
    public int StartMinute { get; set; }
    public int EndMinute { get; set; }
    public Guid? ProductId { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? PriceListId { get; set; }
    public decimal? DiscountPercent { get; set; }
    public bool IsActive { get; set; }
    public string RuleScope => ProductId is not null ? "Product" : CategoryId is not null ? "Category" : string.Empty;
}

/// <summary>A branch's "sold out" mark on a product, optionally until UnavailableUntilUtc.</summary>
public sealed class ProductAvailability : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid ProductId { get; set; }
    public bool IsUnavailable { get; set; }
    public DateTime? UnavailableUntilUtc { get; set; }
    public string? Reason { get; set; }
    public Guid SetBy { get; set; }
    public DateTime SetAtUtc { get; set; }
}

/// <summary>Allergen and diet info of a product (comma-separated lists).</summary>
public sealed class ProductFoodInfo : EntityBase
{
    public Guid ProductId { get; set; }
    public string Contains { get; set; } = string.Empty;
    public string Traces { get; set; } = string.Empty;
    public string Tags { get; set; } = string.Empty;
}

/// <summary>Translated name and description of a catalog entity in one language.</summary>
public sealed class CatalogTranslation : EntityBase
{
    public string EntityType { get; set; } = string.Empty;
    public Guid EntityId { get; set; }
    public string Language { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>Row of the shared reference catalog, used to create products from a barcode.</summary>
public sealed class ReferenceProduct : EntityBase
{
    public string Barcode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Brand { get; set; }
    public string? CategoryHint { get; set; }
    public string? Quantity { get; set; }
    public bool HasImage { get; set; }
    public string? Source { get; set; }
    public int Popularity { get; set; }
}
