using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Fiscal;
using Pellenex.Application.Services.Reporting;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Per-courier daily account: how many delivery orders each courier carries for the selected business day,
/// the collection <em>due</em> from those orders, and "collect &amp; settle" — close each supplied order with
/// a payment for its outstanding amount through <see cref="CloseSaleWithPaymentService.ExecuteAsync"/>,
/// then mark it <c>Completed</c>.
/// <para>
/// The day is resolved through the same <see cref="ReportPeriodResolver"/> every report uses. An order is
/// only settled when it is a delivery order in this branch that is on this courier's road.
/// </para>
/// </summary>
public sealed class CourierAccountService
{
    private const string DefaultTimeZoneId = "Europe/Istanbul";
    private const string ServiceTypeDelivery = "Delivery";

    /// <summary>
    /// Remaining amounts at or below half a minor unit count as paid, so no payment is taken for
    /// them. For example, a 100.00 total with 99.996 paid leaves 0.004, and the order goes straight
    /// to Completed.
    /// </summary>
    private static readonly decimal Tolerance = 0.005m;

    private readonly IUnitOfWork _uow;
    private readonly ISaleOrderRepository _orders;
    private readonly ICourierRepository _couriers;
    private readonly CloseSaleWithPaymentService _closer;
    private readonly SaleOrderService _orderService;
    private readonly ReportPeriodResolver _periods;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ICashSessionRepository _cashSessions;
    private readonly ILogger<CourierAccountService> _logger;
    private readonly IFiscalCatalogRepository _fiscalCatalog;
    private readonly ITerminalRepository _terminals;

    /// <summary>Message used when a payment would need the ÖKC/fiscal flow.</summary>
    public const string FiscalPaymentMessage = "Ödeme ÖKC akışından alınır";

    /// <summary>Message used when collection is attempted against an order not on this courier's road.</summary>
    public const string NotOnRoadMessage = "Sipariş bu kuryede yolda değil";

    /// <summary>Maximum number of orders per settle batch.</summary>
    public const int MaxBatch = 100;

    public CourierAccountService(
        IUnitOfWork uow,
        ISaleOrderRepository orders,
        ICourierRepository couriers,
        CloseSaleWithPaymentService closer,
        SaleOrderService orderService,
        ReportPeriodResolver periods,
        IPosSession session,
        IClock clock,
        ICashSessionRepository cashSessions,
        ILogger<CourierAccountService> logger,
        IFiscalCatalogRepository fiscalCatalog = null,
        ITerminalRepository terminals = null)
    {
        _uow = uow;
        _orders = orders;
        _couriers = couriers;
        _closer = closer;
        _orderService = orderService;
        _periods = periods;
        _session = session;
        _clock = clock;
        _cashSessions = cashSessions;
        _logger = logger;
        _fiscalCatalog = fiscalCatalog;
        _terminals = terminals;
    }

    /// <summary>
    /// Each courier's delivery-order set for the business day and its collection due
    /// (orders out for delivery, minus what has been paid on them).
    /// </summary>
    public async Task<Result<CourierAccountSummary>> GetSummaryAsync(
        DateOnly? date, string timezoneId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var tz = PeriodResolver.FindTimeZone(timezoneId ?? DefaultTimeZoneId);
            if (tz.IsFailure) return Result.Failure<CourierAccountSummary>(tz.Error);

            var dayStart = await _periods.GetBusinessDayStartMinutesAsync(_session.BranchId, ct).ConfigureAwait(false);
            // With no date given, the business day is taken from the current UTC time, the zone
            // and the branch's day-start minutes.
            var day = date ?? PeriodResolver.BusinessDateOf(_clock.UtcNow, tz.Value, dayStart);
            // Start and end are the same day, so the window covers one business day.
            var window = await _periods.ResolveAsync(day, day, timezoneId ?? DefaultTimeZoneId,
                _session.BranchId, ct: ct).ConfigureAwait(false);
            if (window.IsFailure) return Result.Failure<CourierAccountSummary>(window.Error);

            var rows = await _orders.ListCourierOrdersAsync(
                _session.BranchId, window.Value.StartUtc, window.Value.EndUtc, ct).ConfigureAwait(false);

            var all = await ((IRepository<Courier>)_couriers).ListAsync(ct).ConfigureAwait(false);
            var fiscalBlocked = await IsFiscalBlockedAsync(ct).ConfigureAwait(false);

            var couriersResult = new List<CourierAccountRow>();
            foreach (var courier in all)
            {
                var forCourier = rows
                    .Where(r => r.CourierId == courier.Id)
                    .ToList();
                // A courier with orders that day is listed even when inactive.
                if (forCourier.Count == 0 && !courier.IsActive) continue; // idle + inactive: not worth a row
                var outForDelivery = forCourier
                    .Where(r => r.FulfillmentStatus == "OutForDelivery")
                    .ToList();
                var completed = forCourier
                    .Where(r => r.FulfillmentStatus == "Completed")
                    .ToList();
                // Only completed orders with both timestamps count toward the average. For
                // example, 12, 17 and 20 minutes average to 16.333, which is shown as 16.3.
                var completedMinutes = completed
                    .Where(r => r.DispatchedAtUtc.HasValue && r.DeliveredAtUtc.HasValue)
                    .Select(r => (r.DeliveredAtUtc!.Value - r.DispatchedAtUtc!.Value).TotalMinutes)
                    .ToList();
                couriersResult.Add(new CourierAccountRow(
                    courier.Id,
                    courier.Name,
                    courier.IsActive,
                    InTransitCount: outForDelivery.Count,
                    DeliveredCount: completed.Count,
                    ToCollectTotal: outForDelivery.Sum(r => Math.Max(0m, r.GrandTotal - r.PaidTotal)),
                    AverageDeliveryMinutes: completedMinutes.Count == 0
                        ? null
                        : Math.Round(completedMinutes.Average(), 1),
                    Orders: forCourier.Select(ToLine).ToList()));
            }

            return Result.Success(new CourierAccountSummary(
                day, window.Value.StartUtc, window.Value.EndUtc, fiscalBlocked, couriersResult));
        }
        finally
        {
            // The summary only reads, so the transaction is always rolled back.
            // CancellationToken.None lets the rollback run even after ct is cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Collects each supplied order for the courier (close it with a payment for its outstanding amount)
    /// and marks it <c>Completed</c> — the courier hands over what they carried.
    /// </summary>
    public async Task<Result<CourierSettleResult>> SettleAsync(
        Guid courierId,
        IReadOnlyList<Guid> saleIds,
        PaymentMethod method,
        Guid? paymentMethodId,
        CancellationToken ct = default)
    {
        // Validation runs before any transaction is opened. A custom payment method id is accepted
        // only with Voucher.
        if (saleIds.Count == 0)
            return Result.Failure<CourierSettleResult>(Error.Validation("Sipariş seçilmedi"));
        if (saleIds.Count > MaxBatch)
            return Result.Failure<CourierSettleResult>(
                Error.Validation($"Tek seferde en çok {MaxBatch} sipariş işlenir"));
        if (method is not (PaymentMethod.Cash or PaymentMethod.Card or PaymentMethod.Voucher))
            return Result.Failure<CourierSettleResult>(Error.Validation("Ödeme tipi nakit, kart veya yemek kartı olmalı"));
        if (paymentMethodId.HasValue && method != PaymentMethod.Voucher)
            return Result.Failure<CourierSettleResult>(Error.Validation("Özel ödeme tipi yemek kartı (Voucher) olarak gönderilmeli"));

        // This short read transaction is rolled back before the loop, because each order then
        // opens its own reads on the same unit of work.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        bool fiscalBlocked;
        try
        {
            if (await ((IRepository<Courier>)_couriers).GetByIdAsync(courierId, ct).ConfigureAwait(false) is null)
                return Result.Failure<CourierSettleResult>(
                    new Error("not_found", "Kurye bulunamadı.", null));
            fiscalBlocked = await IsFiscalBlockedAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }

        var items = new List<CourierSettleItem>();
        // Duplicate ids are settled once, so the result can hold fewer items than were supplied.
        foreach (var saleId in saleIds.Distinct())
        {
            try
            {
                items.Add(await SettleOneAsync(courierId, saleId, method, paymentMethodId, fiscalBlocked, ct).ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{SaleId} siparişi kurye hesabından kapatılamadı.", saleId);
                items.Add(new CourierSettleItem(saleId, null, false, 0m, "Sipariş işlenemedi. Lütfen yeniden deneyin."));
            }
        }
        _logger.LogInformation(
            "{UserId} kullanıcısı {CourierId} kuryesi için {Count} siparişi işledi ({Ok} başarılı).",
            _session.UserId, courierId, items.Count, items.Count(i => i.Success));
        return Result.Success(new CourierSettleResult(items));
    }

    /// <summary>
    /// Settles one order: re-checks that it is a delivery order of this branch on this courier's road,
    /// collects what is outstanding via <see cref="CloseSaleWithPaymentService"/>, re-checks that the
    /// order is still with this courier, and marks it <c>Completed</c> via
    /// <see cref="SaleOrderService.UpdateStatusAsync"/>. An already completed order is a clean no-op success.
    /// </summary>
    private async Task<CourierSettleItem> SettleOneAsync(
        Guid courierId,
        Guid saleId,
        PaymentMethod method,
        Guid? paymentMethodId,
        bool fiscalBlocked,
        CancellationToken ct)
    {
        // Read-side re-check first: stale views must not leak foreign sale ids.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        OrderQueueRow row;
        try
        {
            row = await _orders.GetRowAsync(saleId, ct).ConfigureAwait(false);
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
        // A foreign-branch or non-delivery id gets the same answer as a missing one, so it reveals
        // nothing about that order.
        if (row is null || row.BranchId != _session.BranchId || row.ServiceType != ServiceTypeDelivery)
            return new CourierSettleItem(saleId, null, false, 0m, "Sipariş bulunamadı");
        if (row.CourierId != courierId)
            return new CourierSettleItem(saleId, row.OrderNo, false, 0m, NotOnRoadMessage);

        // Already Completed: a clean "nothing more to do" — never settle again.
        if (row.FulfillmentStatus == "Completed")
            return new CourierSettleItem(saleId, row.OrderNo, true, 0m, "Zaten teslim edilmiş");

        // Any other status, such as one not yet dispatched, is refused with the not-on-road
        // message.
        if (row.FulfillmentStatus != "OutForDelivery")
            return new CourierSettleItem(saleId, row.OrderNo, false, 0m, NotOnRoadMessage);

        // This can be negative when the order is overpaid. In that case no payment is made and the
        // order is only marked Completed.
        var remaining = row.GrandTotal - row.PaidTotal;
        var collected = 0m;
        if (remaining > Tolerance)
        {
            // The fiscal block applies only when money must be taken. Orders already fully paid
            // still complete while it is set.
            if (fiscalBlocked)
                return new CourierSettleItem(saleId, row.OrderNo, false, 0m, FiscalPaymentMessage);
            var payment = new PaymentDto(
                method,
                remaining,
                0m,
                null,
                null,
                paymentMethodId,
                null,
                null,
                null,
                null);
            var closed = await _closer.ExecuteAsync(saleId, [payment], ct, null).ConfigureAwait(false);
            if (closed.IsFailure)
                return new CourierSettleItem(saleId, row.OrderNo, false, 0m, closed.Error.Message);
            // This is set before the courier re-check so the result still reports the money taken
            // when the order is not marked delivered.
            collected = remaining;

            // The order may have been moved to another courier while the payment was taken.
            await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
            OrderQueueRow fresh;
            try
            {
                fresh = await _orders.GetRowAsync(saleId, ct).ConfigureAwait(false);
            }
            finally
            {
                await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
            // The second read happens only after a payment. When nothing was collected, the first
            // read is the only courier check.
            if (fresh is null || fresh.CourierId != courierId)
            {
                _logger.LogWarning(
                    "{SaleId} siparişi tahsilat sırasında {CourierId} kuryesinden alınmış; teslim işaretlenmedi.",
                    saleId, courierId);
                return new CourierSettleItem(saleId, row.OrderNo, false, collected,
                    "Tahsil edildi, ancak sipariş bu sırada başka kuryeye atandı; teslim işaretlenmedi.");
            }
        }

        var delivered = await _orderService.UpdateStatusAsync(saleId, "Completed", null, ct)
            .ConfigureAwait(false);
        if (delivered.IsFailure)
            return new CourierSettleItem(saleId, row.OrderNo, false, collected,
                collected > 0m ? "Tahsil edildi, teslim işaretlenemedi: " + delivered.Error.Message : delivered.Error.Message);

        return new CourierSettleItem(saleId, row.OrderNo, true, collected, null);
    }

    /// <summary>Whether a payment would need the ÖKC/fiscal flow.</summary>
    private async Task<bool> IsFiscalBlockedAsync(CancellationToken ct)
        => await FiscalHelpers.CheckNoAgentModeAsync(_fiscalCatalog, _session, _cashSessions, _terminals, ct).ConfigureAwait(false) is not null;

    /// <summary>
    /// The per-line outstanding amount is clamped the same way, and a null status becomes an empty
    /// string.
    /// </summary>
    private static CourierOrderLine ToLine(OrderQueueRow r) => new(
        r.SaleId,
        r.OrderNo,
        r.Number,
        r.CustomerName,
        r.DeliveryAddress,
        r.GrandTotal,
        r.PaidTotal,
        Math.Max(0m, r.GrandTotal - r.PaidTotal),
        r.FulfillmentStatus ?? string.Empty,
        r.PaymentTiming,
        r.DispatchedAtUtc,
        r.DeliveredAtUtc);
}
