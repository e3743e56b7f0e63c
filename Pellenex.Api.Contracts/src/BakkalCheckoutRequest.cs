namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Sipariş / bakkal modu POS satırı (Application CheckoutLineRequest ayrı assembly — burada DTO).
/// </summary>
public sealed record CartLineRequest(
    Guid ProductId,
    Guid UnitId,
    Guid TaxId,
    string ProductName,
    decimal UnitPrice,
    decimal Quantity,
    decimal LineDiscount = 0,
    string? Note = null,
    IReadOnlyList<Guid>? ModifierOptionIds = null,
    bool PriceOverride = false,
    int? SeatNo = null,
    int? CourseNo = null,
    IReadOnlyList<Guid>? ComboOptionIds = null);

/// <summary>
/// Bakkal modu kasa ödeme tutarı (OdemeTip ile aynı semantik).
/// ChangeGiven: 0 = tam ödeme zorunlu; >0 = üst sınıf para üzeri hesabı (yalnız bakkal uygulama katmanında).
/// TerminalRef: EFT terminal işlem kimliği (idempotent retry anahtarı; nakit/POS&lt;=0 için opsiyonel boş olabilir).
/// </summary>
public sealed record PaymentRequest(
    Domain.Common.PaymentMethod Method,
    decimal Amount,
    decimal ChangeGiven,
    string TerminalRef,
    Guid? CustomerId = null,
    /// <summary>Alt kırılım: odeme_yonetimi.odeme_tipleri Id. UI seçer; POS DLL Ödeme uç noktası populate ettikten sonra null kalır.</summary>
    Guid? PaymentMethodId = null,
    /// <summary>Çoklu para birimi: satildigi paranin ISO kodu (TL haricinde). null = TL.</summary>
    string? ForeignCurrency = null,
    /// <summary>Yabanci paradaki tutar (Amount=TL-denk gosterim).</summary>
    decimal? ForeignAmount = null,
    /// <summary>Amount / ForeignAmount.</summary>
    decimal? ExchangeRate = null,
    /// <summary>Hediye karti: PaymentMethod.GiftCard ile odenen satirin hangi karttan dustugu (ValuePayment.GiftCardNumber).</summary>
    string? GiftCardNumber = null);

/// <summary>
/// Tam bakkal checkout: Application CheckoutRequest + BakkalCheckoutService ile eşleşir.
/// RequestId → idempotent replay; PriceListId → müşteri özel fiyatı.
/// </summary>
public sealed record BakkalCheckoutRequest(
    IReadOnlyList<CartLineRequest> Lines,
    IReadOnlyList<PaymentRequest> Payments,
    decimal CartDiscount = 0,
    string? Note = null,
    Guid? RequestId = null,
    Guid? PriceListId = null);
