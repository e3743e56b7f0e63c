namespace Pellenex.Fiscal.Contracts;

/// <summary>
/// Agent işlemleri için ortak zaman aşımı sabitleri (saniye).
/// </summary>
public static class FiscalTimeouts
{
    public const int AgentTransactionSeconds = 180;

    public const int PartialPaymentMarginSeconds = 30;

    /// <summary>
    /// 210 = 180 + 30: the transaction timeout plus the partial-payment margin.
    /// </summary>
    public const int DeviceBusySeconds = 210;
}
