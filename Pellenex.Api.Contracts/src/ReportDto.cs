/*
 * Immutable response records carrying per-hour revenue and sale counts, and per-product quantity
 * and revenue.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record HourBucketResponse(int Hour, decimal Revenue, int Sales);

public sealed record TopProductResponse(string Name, decimal Quantity, decimal Revenue);
