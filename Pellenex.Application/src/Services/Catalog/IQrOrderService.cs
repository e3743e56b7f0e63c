using Pellenex.Application.Services.Sales;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Appends guest QR order lines to a table's sale.
/// </summary>
public interface IQrOrderSaleAppender
{
    /// <summary>
    /// requestId identifies one guest submission; TryGetRecordedAsync looks up the earlier result
    /// by that id and the hold flag.
    /// </summary>
    Task<Result<SaleAppendResult>> AppendAsync(Guid tableId, Guid expectedVisitId, IReadOnlyList<CartLineDto> lines, Guid requestId, bool hold, CancellationToken ct);

    Task<SaleAppendResult> TryGetRecordedAsync(Guid requestId, bool hold, CancellationToken ct);
}

/// <summary>
/// The error codes of the guest QR order surface.
/// </summary>
public static class QrOrderErrors
{
    /// <summary>
    /// Snake-case codes compared as exact strings; keep their spellings stable.
    /// </summary>
    public const string SessionExpired = "session_expired";
    public const string RateLimited = "rate_limited";
    public const string Unprocessable = "unprocessable";
    public const string NotPublished = "not_published";
    public const string Conflict = "conflict";
}

/// <summary>
/// The outcomes of opening a guest QR session.
/// </summary>
public enum QrSessionOpenStatus { Opened, InvalidToken, NotTableToken, TableNotOpen, TooManySessions }
