namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Fechamento de caixa no dia comercial. Vendas e estornos somados por forma de pagamento.
/// Inclui ainda os totais de estorno por forma e os números de recibos e de estornos.
/// O confronto com a gaveta usa <c>OpeningCash</c>, <c>CashNet</c>, <c>CardNet</c>, <c>DrawerExpected</c>,
/// <c>CashIn</c> e <c>CashOut</c>. Os recebimentos de contas de cliente vêm por forma de pagamento.
/// O turno traz <c>ShiftExpectedTotal</c>, <c>ShiftCountedTotal</c> e <c>ShiftVariance</c>.
/// O vale-presente traz <c>GiftCardLoadCash</c>, <c>GiftCardLoadCard</c> e <c>GiftCardSpent</c>.
/// </summary>
public sealed record EndOfDaySummaryDto(
    decimal Cash,
    decimal Card,
    decimal OnAccount,
    decimal Other,
    decimal Refunds,
    decimal Net,
    int ReceiptCount,
    int RefundCount,
    decimal CashRefunds = 0m,
    decimal CardRefunds = 0m,
    decimal OnAccountRefunds = 0m,
    decimal OpeningCash = 0m,
    decimal CashNet = 0m,
    decimal CardNet = 0m,
    decimal DrawerExpected = 0m,
    decimal CashIn = 0m,
    decimal CashOut = 0m,
    decimal CustomerCollectionCash = 0m,
    decimal CustomerCollectionCard = 0m,
    decimal ShiftExpectedTotal = 0m,
    decimal ShiftCountedTotal = 0m,
    decimal ShiftVariance = 0m,
    decimal GiftCardLoadCash = 0m,
    decimal GiftCardLoadCard = 0m,
    decimal GiftCardSpent = 0m)
{
}
