using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// MVP-D T6 — adisyon-düzeyi guard: aynı adisyonda bir ÖKC ödeme transaction'ı sürüyorken
/// çakışma hatası döner; kasiyere tanımlı tek mesaj gösterilir.
/// </summary>
public static class FiscalSaleGuard
{
    public const string ActiveFiscalMessage =
        "Bu adisyon için yazar kasa (ÖKC) ödemesi sürüyor; önce ÖKC işlemini tamamlayın veya vazgeçin.";

    public static async Task<Error?> EnsureNoActiveAsync(
        IFiscalTransactionRepository transactions, Guid saleId, CancellationToken ct)
    {
        // Without a repository the check is skipped and the close is not blocked.
        if (transactions is null)
        {
            return null;
        }
        var existing = await transactions.FindActiveByTargetSaleAsync(saleId, ct).ConfigureAwait(false);
        // Any active register transaction on this bill yields Conflict with the fixed cashier
        // message.
        return existing is null
            ? null
            : Error.Conflict(ActiveFiscalMessage);
    }
}
