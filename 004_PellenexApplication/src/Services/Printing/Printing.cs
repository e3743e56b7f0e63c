namespace Pellenex.Application.Services.Printing;

/// <summary>The driver health classifications.</summary>
public static class PrinterHealthStatuses
{
    public const string Online = "Online";
    public const string Failover = "Failover";
    public const string Error = "Error";
}

/// <summary>Every kind of block a document may contain.</summary>
public enum ReceiptBlockType
{
    // Adisyon.
    Text,
    BusinessName,
    SaleMeta,
    ReceiptNumber,
    ReceiptDate,
    CashierName,
    Items,
    SubTotal,
    Discount,
    TaxSummary,
    GrandTotal,
    Payments,
    Separator,
    Footer,
    Barcode,
    QrCode,

    // Mutfak fişi.
    KitchenHeader,
    /// <summary>
    /// Members are numbered in declaration order, starting with Text as 0. Add new kinds at the end
    /// so existing numeric values stay unchanged.
    /// </summary>
    TableName,
    TicketNumber,
    TicketTime,
    Station,
    KitchenItems,
    TicketNote,
}
