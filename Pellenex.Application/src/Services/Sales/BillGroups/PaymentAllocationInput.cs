/*
 * Pairs a bill group id with a decimal amount; the record compares by value.
 */
using System;

namespace Pellenex.Application.Services.Sales.BillGroups;

public sealed record PaymentAllocationInput(Guid BillGroupId, decimal Amount);
