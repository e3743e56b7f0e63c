/*
 * Response records for income and expense entries, either singly or as a list that carries
 * separate income and expense totals.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record IncomeExpenseEntryResponse(
    Guid Id,
    Guid BranchId,
    Guid TypeId,
    string TypeName,
    string Kind,
    decimal Amount,
    DateOnly EntryDate,
    string Note);

public sealed record IncomeExpenseEntriesResponse(
    IReadOnlyList<IncomeExpenseEntryResponse> Items,
    decimal TotalIncome,
    decimal TotalExpense);
