/*
 * Payment kinds for fiscal results; each member has an explicit number, and Other is set apart at
 * 9.
 */
namespace Pellenex.Fiscal.Contracts;

public enum FiscalPaymentType
{
    Cash = 0,
    CreditCard = 1,
    MealCard = 2,
    /// <summary>Açık hesap.</summary>
    OpenAccount = 3,
    Other = 9
}
