namespace Pellenex.Application.Abstractions.Repositories;

using Pellenex.Domain.Kitchen;

/// <summary>
/// Mutfak kalemi üzerindeki bir durum geçişinin sonucu.
/// </summary>
public sealed partial record KitchenItemTransition(
    bool Succeeded,
    KitchenTicketItem? Item,
    KitchenItemStatus? CurrentStatus,
    string? PickedUpByName)
{
    /// <summary>False only for Missing: the item no longer exists.</summary>
    public bool Exists => Succeeded || CurrentStatus is not null;

    public static KitchenItemTransition Success(KitchenTicketItem item)
        => new(true, item, item.Status, null);

    public static KitchenItemTransition Missing()
        => new(false, null, null, null);

    /// <summary>
    /// Item stays null here; a set CurrentStatus is what tells a refused transition apart from
    /// Missing.
    /// </summary>
    public static KitchenItemTransition Rejected(KitchenItemStatus current, string? pickedUpByName)
        => new(false, null, current, pickedUpByName);
}
