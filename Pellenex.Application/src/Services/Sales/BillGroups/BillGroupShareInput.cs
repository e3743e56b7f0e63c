/*
 * Pairs a bill group id with a Numerator/Denominator integer fraction, as an immutable record.
 */
using System;

namespace Pellenex.Application.Services.Sales.BillGroups;

public sealed record BillGroupShareInput(Guid BillGroupId, int Numerator, int Denominator);
