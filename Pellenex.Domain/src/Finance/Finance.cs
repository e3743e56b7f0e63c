using Pellenex.Domain.Common;

namespace Pellenex.Domain.Finance;

/// <summary>Whether an entry or type is income or expense, stored by name.</summary>
public enum IncomeExpenseKind { Income, Expense }

/// <summary>A user-defined income or expense category.</summary>
public sealed class IncomeExpenseType : EntityBase
{
    public string Name { get; set; } = string.Empty;
    public IncomeExpenseKind Kind { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>An income or expense booked on a date for a branch; Kind is copied from its type.</summary>
public sealed class IncomeExpenseEntry : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid TypeId { get; set; }
    public IncomeExpenseKind Kind { get; set; }
    public decimal Amount { get; set; }
    public DateOnly EntryDate { get; set; }
    public string? Note { get; set; }
}
