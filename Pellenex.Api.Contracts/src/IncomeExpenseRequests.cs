/*
 * Request and response shapes for managing income and expense types and for recording an entry
 * against one type by its id.
 */
using System;

namespace Pellenex.Api.Contracts.Dto;

public sealed record CreateIncomeExpenseTypeRequest(string Name, string Kind);
public sealed record UpdateIncomeExpenseTypeRequest(string Name, bool IsActive);
/// <summary>
/// EntryDate holds a date without a time of day, and Note may be null.
/// </summary>
public sealed record CreateIncomeExpenseEntryRequest(Guid TypeId, decimal Amount, DateOnly EntryDate, string? Note);
public sealed record IncomeExpenseTypeResponse(Guid Id, string Name, string Kind, bool IsActive);
public sealed record IncomeExpenseEntryCreatedResponse(Guid Id);
