using Pellenex.Domain.Sales;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Bir POS/kiosk satışının kaydedilmeden önce çözülmüş hali: taban satırlar, seçenekler, kalemler,
/// toplamlar ve ödemeler.</summary>
public sealed record CheckoutPlan(
    IReadOnlyList<CartLineDto> BaseLines,
    IReadOnlyList<ResolvedLineModifiers> Modifiers,
    IReadOnlyList<SaleItem> Items,
    decimal SubTotal,
    decimal TaxTotal,
    decimal DiscountTotal,
    decimal GrandTotal,
    IReadOnlyList<PaymentDto> Payments,
    string? Note,
    Guid CashierId,
    Guid WarehouseId,
    Guid BranchId,
    IReadOnlyList<int>? OriginIndex = null);
