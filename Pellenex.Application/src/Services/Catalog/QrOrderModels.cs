using Pellenex.Application.Services.Sales;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Everything an anonymous, token-bearing QR guest client may ever see. All
/// identifiers here describe the guest's own table only — never staff PINs, shifts, petty
/// cash or reports.
/// </summary>
public sealed record QrGuestStatus(
    string TableLabel,
    DateTime ExpiresAtUtc,
    IReadOnlyList<QrGuestRequestView> Requests,
    IReadOnlyList<QrTableOrderLine> TableOrder);

/// <summary>One order request as staff read it back.</summary>
public sealed record QrOrderRequestView(
    Guid Id,
    Guid TableId,
    string? TableCode,
    string? TableName,
    Guid VisitId,
    string Status,
    bool AcceptHold,
    Guid? DecidedBy,
    DateTime? DecidedAtUtc,
    string? RejectReason,
    Guid? SaleId,
    DateTime CreatedAtUtc,
    IReadOnlyList<QrOrderLineView> Lines);

/// <summary>The staff-facing result of accepting (or losing the race about accepting) a request.</summary>
public sealed record QrOrderAcceptResult(QrOrderRequestView Request, Guid SaleId, bool Held, int KitchenTicketCount);

/// <summary>
/// <see cref="IQrOrderSaleAppender"/> over the existing append primitive — accepting a request
/// IS an append (verified visit, one shared append request id).
/// </summary>
public sealed class OpenOrAppendQrOrderSaleAppender : IQrOrderSaleAppender
{
    private readonly OpenOrAppendSaleService service;

    public OpenOrAppendQrOrderSaleAppender(OpenOrAppendSaleService service)
    {
        this.service = service;
    }

    /// <summary>
    /// Every argument goes unchanged to AppendInTransactionAsync, so the verified-visit check and
    /// the shared request id that make accepting an append both live in that service.
    /// </summary>
    public Task<Result<SaleAppendResult>> AppendAsync(
        Guid tableId,
        Guid expectedVisitId,
        IReadOnlyList<CartLineDto> lines,
        Guid requestId,
        bool hold,
        CancellationToken ct) => service.AppendInTransactionAsync(tableId, expectedVisitId, lines, requestId, hold, ct);

    /// <summary>
    /// Reads back an append already recorded under this request id and hold flag, so a repeated
    /// accept can reuse it; null when nothing is recorded.
    /// </summary>
    public Task<SaleAppendResult?> TryGetRecordedAsync(Guid requestId, bool hold, CancellationToken ct) =>
        service.TryGetRecordedAppendAsync(requestId, hold, ct);
}
