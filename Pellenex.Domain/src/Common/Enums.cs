namespace Pellenex.Domain.Common;

/// <summary>Payment method of a <c>Payment</c>, stored as its member name.</summary>
public enum PaymentMethod
{
    Cash,
    Card,
    Credit,
    OnAccount,
    GiftCard,
    Voucher,
    TransferEft,
    Other,
}

/// <summary>Sale status, stored as its member name (SQL compares 'Open', 'Paid', 'Refunded', 'Voided').</summary>
public enum SaleStatus
{
    Open,
    Draft,
    PartiallyPaid,
    Paid,
    PartiallyRefunded,
    Refunded,
    Voided,
}

/// <summary>User role, stored as its member name.</summary>
public enum UserRole
{
    Cashier,
    Waiter,
    Kitchen,
    Kiosk,
    Assistant,
    Supervisor,
    Manager,
    Admin,
    RestaurantAdmin,
    Owner,
    SuperAdmin,
}
