using Pellenex.Domain.Common;

namespace Pellenex.Domain.Catalog;

/// <summary>Modifier group; PriceIsPercent makes option deltas a percentage of the unit price.</summary>
public sealed class ModifierGroup : EntityBase
{
    public string? Name { get; set; }
    public int MinSelect { get; set; }
    public int MaxSelect { get; set; }
    public bool IsPortion { get; set; }
    public bool PriceIsPercent { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>An option of a modifier group with its price delta.</summary>
public sealed class ModifierOption : EntityBase
{
    public Guid GroupId { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal PriceDelta { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>Links a modifier group to a product.</summary>
public sealed class ProductModifierGroup : EntityBase
{
    public Guid ProductId { get; set; }
    public Guid GroupId { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>Choice group of a combo product.</summary>
public sealed class ComboGroup : EntityBase
{
    public Guid ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int MinSelect { get; set; }
    public int MaxSelect { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>A product offered in a combo group, with its extra price.</summary>
public sealed class ComboOption : EntityBase
{
    public Guid GroupId { get; set; }
    public Guid ProductId { get; set; }
    public decimal ExtraPrice { get; set; }
    public bool IsDefault { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
}
