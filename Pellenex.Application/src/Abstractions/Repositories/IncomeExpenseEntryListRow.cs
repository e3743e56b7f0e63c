/*
 * Mutable row for the income-expense list: an entry's ids, kind, amount, date and optional note,
 * plus a type name and two totals, each with a public setter so a query or mapper can fill it.
 */
using Pellenex.Domain.Finance;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Gelir-Gider liste görünümü satırı (TypeName ile birlikte).</summary>
public sealed class IncomeExpenseEntryListRow
{
    public Guid                Id          { get; set; }
    public Guid                BranchId    { get; set; }
    public Guid                TypeId      { get; set; }
    public IncomeExpenseKind   Kind        { get; set; }
    public decimal             Amount      { get; set; }
    public DateOnly            EntryDate   { get; set; }
    public string? Note        { get; set; }
    public decimal             TotalIncome  { get; set; }
    public decimal             TotalExpense { get; set; }
    /// <summary>
    /// Starts as an empty string, not null.
    /// </summary>
    public string              TypeName    { get; set; } = string.Empty;
}
