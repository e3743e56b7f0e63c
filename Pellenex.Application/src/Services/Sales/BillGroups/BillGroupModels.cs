using System;

namespace Pellenex.Application.Services.Sales.BillGroups;

/// <summary>
/// Grup içi bir kalem (frontend "grup" chip'inde gösterilecek). Quantity grup pay'ına göre
/// düzenlenmiş olarak gelir: group pay = original × (shareNumerator / shareDenominator).
/// </summary>
public sealed record BillGroupItemView(
    Guid SaleItemId,
    int LineNumber,
    string ProductName,
    short? SeatNo,
    int ShareNumerator,
    int ShareDenominator,
    decimal Quantity,
    decimal Net,
    decimal Discount,
    decimal Tax,
    decimal Gross);

/// <summary>
/// Henüz hiçbir gruba tam atanmamış kalem — kullanıcı drag & drop ile grup içine taşıyabilir.
/// RemainingNumerator/Denominator kalan oran.
/// Quantity/Net/Discount/Tax/Gross = original × (RemainingNum/RemainingDen).
/// </summary>
public sealed record UnallocatedItemView(
    Guid SaleItemId,
    int LineNumber,
    string ProductName,
    short? SeatNo,
    decimal LineQuantity,
    decimal LineTotal,
    int RemainingNumerator,
    int RemainingDenominator,
    decimal Quantity,
    decimal Net,
    decimal Discount,
    decimal Tax,
    decimal Gross);

/// <summary>
/// Henüz hiçbir gruba atanmamış satış ödemesi: toplam tutar, gruplara dağıtılmış kısım ve
/// kalan kısım. Frontend bu ödemeyi atanabilir kart olarak gösterir.
/// </summary>
public sealed record UnallocatedPaymentView(
    Guid PaymentId,
    string Method,
    decimal Amount,
    decimal Allocated,
    decimal Remaining,
    DateTime ReceivedAtUtc);

/// <summary>
/// Tutar parçalı ödeme backend cevabı — yeni SalePayment yazıldı + cevabın içinde tam
/// aggregate güncel hali (frontend re-fetch yapmadan kartları günceller).
/// </summary>
public sealed record BillGroupPayResult(
    ClosePaymentResult Payment,
    BillGroupsView View);
