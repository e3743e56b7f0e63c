namespace Pellenex.Application.Services.Kiosk;

/// <summary>
/// What we hand back to the kiosk after a successful order submission.
/// </summary>
public sealed record KioskOrderResult(
    Guid SaleId,
    int OrderNo,
    decimal GrandTotal);
