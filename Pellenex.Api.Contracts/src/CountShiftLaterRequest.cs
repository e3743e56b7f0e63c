/*
 * Carries an optional counted cash amount and an accept-expected flag, both off by default.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CountShiftLaterRequest(decimal? CountedCash = null, bool AcceptExpected = false);
