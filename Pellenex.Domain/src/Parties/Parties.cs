using Pellenex.Domain.Common;

namespace Pellenex.Domain.Parties;

/// <summary>A customer; Balance is the open on-account debt, limited by CreditLimit. ErasedAtUtc marks a GDPR erasure.</summary>
public sealed class Customer : EntityBase
{
    public string? Name { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxNo { get; set; }
    public string? ExternalCode { get; set; }
    public decimal Balance { get; set; }
    public decimal CreditLimit { get; set; }
    public string Currency { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool OnAccountAllowed { get; set; }
    public Guid? PriceListId { get; set; }
    public DateTime? ErasedAtUtc { get; set; }
}

/// <summary>A manual change of a customer's balance from PreviousBalance to NewBalance.</summary>
public sealed class CustomerBalanceAdjustment : EntityBase
{
    public Guid CustomerId { get; set; }
    public decimal PreviousBalance { get; set; }
    public decimal NewBalance { get; set; }
    public decimal Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
}

/// <summary>Money taken from (Manual) or paid back to (Refund) an on-account customer.</summary>
public sealed class CustomerPayment : EntityBase
{
    public Guid CustomerId { get; set; }
    public decimal Amount { get; set; }
    public CustomerPaymentSource Source { get; set; }
    public string? Method { get; set; }
    public Guid? CashSessionId { get; set; }
    public Guid? RefRefundId { get; set; }
    public string? Note { get; set; }
    public DateTime PaidAtUtc { get; set; }
}

/// <summary>Origin of a customer payment, stored by name.</summary>
public enum CustomerPaymentSource { Manual, Refund }

/// <summary>A supplier; Balance is what is owed to it.</summary>
public sealed class Supplier : EntityBase
{
    public string Name { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxNo { get; set; }
    public decimal Balance { get; set; }
    public string Currency { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}
