/*
 * Fixed Turkish messages for rejected bill-group operations, plus the split-mode names and their
 * numeric caps. The messages cover paid-group locks, item shares, payment allocation to groups,
 * resets, moves and merges. The modes are lowercase strings: manual, equal and seat.
 */
namespace Pellenex.Application.Services.Sales.BillGroups;

/// <summary>The Turkish messages of bill-group operations.</summary>
public static class BillGroupMessages
{
    public const string PaidGroupItemLocked = "Ödenmiş hesap grubundaki kalem değiştirilemez; önce ters işlem gerekir.";
    /// <summary>
    /// States the share rule: an item's shares across groups total at most 1, so one item is never
    /// charged on two bills.
    /// </summary>
    public const string ShareExceedsWhole = "Bir kalemin toplam payı 1'i aşamaz; aynı kalem iki hesaptan tahsil edilemez.";
    public const string GroupPaymentExceedsTotal = "Hesap grubuna alınmış ödeme grubun yeni tutarını aşıyor; bu değişiklik yapılamaz.";
    public const string OpenGroupsExist = "Adisyonda açık hesap grupları var; yeni bölme için önce grupları sıfırlayın.";
    public const string PaidGroupExistsReset = "Ödenmiş hesap grubu olan adisyonun grupları sıfırlanamaz.";
    public const string GroupAlreadyPaid = "Hesap grubu zaten ödenmiş.";
    /// <summary>
    /// Payments not yet assigned to groups must be distributed across groups before this operation
    /// goes ahead.
    /// </summary>
    public const string UnassignedPaymentFirst = "Adisyonda hesap gruplarına atanmamış ödeme var; önce bu ödemeyi gruplara dağıtın.";
    public const string UnassignFromPaidGroup = "Ödemenin ödenmiş hesap grubuna tahsisi var; ödenmiş grup değişmez, tahsis geri alınamaz.";
    public const string MoveWithPaidGroup = "Ödenmiş hesap grubu olan adisyon taşınamaz; ödenmiş hesap grubundaki kalem değiştirilemez, önce ters işlem gerekir.";
    public const string MergeWithGroups = "Hesap grubu kurulmuş adisyon birleştirilemez; önce grupları sıfırlayın.";
}

/// <summary>The ways a bill may be split into groups, and their limits.</summary>
public static class BillGroupModes
{
    public const string Manual = "manual";
    public const string Equal = "equal";
    public const string Seat = "seat";

    /// <summary>
    /// The group count and the label length share the same cap of 50.
    /// </summary>
    public const int MaxGroups = 50;
    public const int MaxLabelLength = 50;
    public const int MaxDenominator = 1000;
}
