using Pellenex.Application.Abstractions.Repositories;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Otomatik stok düşümü bağımlılıkları; reçete ve tüketim depoları birlikte verildiğinde
/// <see cref="Enabled"/> açıktır.
/// </summary>
/// <param name="Recipes">Ürün ↔ bileşen reçeteleri.</param>
/// <param name="Consumptions">Satış kalemi tüketim kayıtları.</param>
/// <param name="ItemModifiers">Satış kalemi modifier kayıtları; null olabilir.</param>
internal sealed record ConsumptionDeps(
    IRecipeRepository Recipes,
    ISaleItemConsumptionRepository Consumptions,
    ISaleItemModifierRepository? ItemModifiers)
{
    /// <summary>
    /// ItemModifiers is not part of the check, so deduction can be enabled without it.
    /// </summary>
    public bool Enabled => Recipes is not null && Consumptions is not null;
}
