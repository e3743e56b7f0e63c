using Pellenex.Fiscal.Contracts;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Mali ödeme hazırlığının sonucu: işlem kimliği, basılacak sepet, kanal ve TSM kanalında
/// sipariş adı/numarası.
/// </summary>
public sealed record FiscalPrepareResult(
    Guid TransactionId,
    FiscalBasket Basket,
    string Channel = "Agent",
    string? TsmOrderName = null,
    int? TsmOrderNo = null);
