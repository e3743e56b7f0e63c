/*
 * Extension methods copy request records field by field into application-layer DTOs, with list
 * variants that map each element through the single-item method in input order.
 */
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Services.Sales;

namespace Pellenex.Api.Endpoints;

// Giriş DTO'ları ile uygulama katmanı komut türleri arasındaki düz dönüşümler.
internal static class SalesMappers
{
    /// <summary>
    /// Arguments are positional, so their order must follow the CartLineDto constructor exactly;
    /// fields of the same type would swap silently if reordered.
    /// </summary>
    public static CartLineDto ToDto(this CartLineRequest r) =>
        new(r.ProductId, r.UnitId, r.TaxId, r.ProductName, r.UnitPrice,
            r.Quantity, r.LineDiscount, r.Note, r.ModifierOptionIds, r.PriceOverride, r.SeatNo, r.CourseNo, r.ComboOptionIds);

    /// <summary>
    /// The collection expression builds the list immediately, so an empty input yields an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<CartLineDto> ToDtoList(this IReadOnlyList<CartLineRequest> rs) =>
        [.. rs.Select(r => r.ToDto())];

    public static PaymentDto ToDto(this PaymentRequest r) =>
        new(r.Method, r.Amount, r.ChangeGiven, r.TerminalRef,
            r.CustomerId, r.PaymentMethodId, r.ForeignCurrency, r.ForeignAmount, r.ExchangeRate, r.GiftCardNumber);

    public static IReadOnlyList<PaymentDto> ToDtoList(this IReadOnlyList<PaymentRequest> rs) =>
        [.. rs.Select(r => r.ToDto())];

    /// <summary>
    /// Only the referenced sale item and quantity are copied.
    /// </summary>
    public static RefundLineDto ToDto(this RefundLineRequest r) =>
        new(r.OriginalSaleItemId, r.Quantity);

    public static IReadOnlyList<RefundLineDto> ToDtoList(this IReadOnlyList<RefundLineRequest> rs) =>
        [.. rs.Select(r => r.ToDto())];
}
