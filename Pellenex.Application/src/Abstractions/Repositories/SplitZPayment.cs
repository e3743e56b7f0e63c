/*
 * Immutable record pairing a UTC receipt time with a Z number string.
 */
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

public sealed record SplitZPayment(DateTime ReceivedAtUtc, string ZNo);
