using Pellenex.Domain.Fiscal;
using Pellenex.Fiscal.Contracts;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Fiscal.Tsm;

/// <summary>TSM portalındaki bir sipariş; kapandığında fiş ve Z numarası dolar.</summary>
public sealed record TsmOrder(string Id, string? Name, string? Status, DateTime? CreatedAtUtc, string? ReceiptNo = null, string? ZNo = null);

/// <summary>Satışın gideceği yer: tek cihaz (Csn) ya da şubenin tüm cihazları (MatchId).</summary>
public sealed record TsmPrepareTarget(string? Csn, bool AllDevices, string? MatchId);

/// <summary>TSM sipariş durumları (OPEN, LOCKED, CLOSED, ERROR).</summary>
public static class TsmOrderStatuses
{
    public const string Closed = "CLOSED";
    public const string Error = "ERROR";

    /// <summary>Boş durum null; diğerleri kırpılıp büyük harfe çevrilir.</summary>
    public static string? Normalize(string? status) =>
        string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToUpperInvariant();
}

/// <summary>Saklı cihaz sonucunun başarısız sayıldığı durum.</summary>
public static class FiscalOperationStatus
{
    public const FiscalResultStatus Failed = FiscalResultStatus.Error;
}

/// <summary>ÖKC sepeti ↔ TSM siparişi dönüşümleri.</summary>
public static class TsmOrderMapper
{
    /// <summary>TSM birim fiyatı en çok 6 haneli TL tutarı kabul eder.</summary>
    public const long MaxUnitPriceKurus = 99_999_999;

    /// <summary>
    /// Sepetten sipariş kurar. Tek cihaza giden siparişte yalnız Csn, tüm cihazlara gidende yalnız
    /// MatchId gönderilir. Sepet indirimi toplamla ara toplamın farkıdır.
    /// </summary>
    public static Result<TsmNewOrder> Build(FiscalBasket basket, string name, int no, string? matchId, string? csn, bool allDevices)
    {
        if (basket.Lines.Any(l => l.UnitPriceKurus > MaxUnitPriceKurus))
            return Result.Failure<TsmNewOrder>(Error.Validation("TSM en çok 6 haneli birim fiyat kabul eder."));

        var items = basket.Lines.Select(l => new TsmOrderItem(
            l.Name,
            FiscalUnits.FromKurus(l.UnitPriceKurus),
            l.TaxRateBp / 100,
            l.QuantityMilli / 1000m,
            l.Unit,
            FiscalUnits.FromKurus(l.DiscountKurus),
            l.Barcode,
            l.SectionNo > 0 ? l.SectionNo : null)).ToList();

        return Result.Success(new TsmNewOrder(
            allDevices ? matchId : null,
            allDevices || string.IsNullOrWhiteSpace(csn) ? null : new[] { csn },
            name,
            no,
            items,
            FiscalUnits.FromKurus(basket.TotalKurus),
            FiscalUnits.FromKurus(basket.Lines.Sum(l => l.LineTotalKurus)),
            basket.Note));
    }

    /// <summary>Kapanmış siparişin sonucu; ödeme dökümü yok, istenen ödemeler yazılır.</summary>
    public static FiscalResult ToResult(FiscalTransaction tx, TsmOrder order) => new(
        tx.Id, tx.BasketId, FiscalResultStatus.Success, $"TSM siparişi {order.Id} kapandı.",
        order.ReceiptNo, order.ZNo, null, tx.DeviceSerialNo, null, null, tx.TotalKurus,
        Array.Empty<FiscalPaymentResult>());

    /// <summary>Fişin kesilip kesilmediği bilinmiyor: işlem kontrol listesine düşer.</summary>
    public static FiscalResult Uncertain(FiscalTransaction tx, string message) => new(
        tx.Id, tx.BasketId, FiscalResultStatus.Error, message,
        null, null, null, tx.DeviceSerialNo, null, null, null,
        Array.Empty<FiscalPaymentResult>(), Uncertain: true);
}
