/*
 * Immutable positional records for tips and currency rates: requests give each tip's method and
 * amount, and responses add ids, a recipient and UTC timestamps.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Api.Contracts.Dto
{
    public sealed record TipRequest(string Method, decimal Amount);

    /// <summary>
    /// Tips may hold several entries; RequestId defaults to null when omitted.
    /// </summary>
    public sealed record RecordTipsRequest(
        IReadOnlyList<TipRequest> Tips,
        Guid? RequestId = null
    );

    public sealed record SaleTipResponse(
        Guid Id,
        string Method,
        decimal Amount,
        Guid RecipientUserId,
        DateTime ReceivedAtUtc
    );

    public sealed record RecordTipsResponse(Guid SaleId, IReadOnlyList<SaleTipResponse> Tips);

    public sealed record CurrencyRateResponse(
        string Code,
        decimal RateToTry,
        bool IsActive,
        DateTime UpdatedAtUtc
    );

    /// <summary>
    /// IsActive defaults to true, so callers may leave it out.
    /// </summary>
    public sealed record CurrencyRateItemRequest(string Code, decimal RateToTry, bool IsActive = true);
}
