/*
 * Copies an UpsertModifierGroupRequest into the application-layer ModifierGroupInput field by
 * field. Null group and option names become empty strings. A null Options list stays null rather
 * than becoming empty, and option ids are copied unchanged.
 */
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Services.Catalog;

namespace Pellenex.Api.Endpoints;

/// <summary>DTO → input mapper'ları (UseCase'ler Api.Contracts.Dto'ya doğrudan
/// bağlanmasın diye katman sınırında dönüşüm).</summary>
internal static class ModifierGroupMappers
{
    public static ModifierGroupInput ToInput(this UpsertModifierGroupRequest r) =>
        new(
            Name: r.Name ?? string.Empty,
            MinSelect: r.MinSelect,
            MaxSelect: r.MaxSelect,
            IsPortion: r.IsPortion,
            IsActive: r.IsActive,
            SortOrder: r.SortOrder,
            Options: r.Options?.Select(o => new ModifierOptionInput(
                Id: o.Id,
                Name: o.Name ?? string.Empty,
                PriceDelta: o.PriceDelta,
                IsDefault: o.IsDefault,
                IsActive: o.IsActive,
                SortOrder: o.SortOrder)).ToList(),
            PriceIsPercent: r.PriceIsPercent);
}
