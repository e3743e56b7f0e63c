/*
 * Builds a payment-method breakdown for a local date range. The window from ReportPeriodResolver
 * drives two IReportingRepository reads, one for the per-method amounts and one for the refund
 * summary, inside a read-committed unit of work that is always rolled back. The net amount
 * subtracts refunds from the summed method amounts.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Ödeme yöntemlerine göre dağılım raporu. İade toplamları aynı tarih aralığı için ayrı ayrı
/// hesaplanır ve DTO'ya eklenir — <c>NetAmount = ödemeler toplamı - RefundAmount</c>.
/// </summary>
public sealed class GetPaymentReportService
{
    private readonly IUnitOfWork _uow;
    private readonly IReportingRepository _reporting;
    private readonly ILogger<GetPaymentReportService> _logger;
    private readonly ReportPeriodResolver _periods;

    public GetPaymentReportService(
        IUnitOfWork uow,
        IReportingRepository reporting,
        ILogger<GetPaymentReportService> logger,
        ReportPeriodResolver? periods = null)
    {
        _uow = uow;
        _reporting = reporting;
        _logger = logger;
        _periods = periods ?? ReportPeriodResolver.Default;
    }

    public async Task<Result<PaymentReportDto>> ExecuteAsync(
        DateOnly fromLocal,
        DateOnly toLocal,
        string timezoneId,
        Guid? branchId = null,
        Guid? cashSessionId = null,
        CancellationToken ct = default)
    {
        // Never committed; the finally block rolls it back after a success, a failure or an
        // exception.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var windowResult = await _periods
                .ResolveAsync(fromLocal, toLocal, timezoneId, branchId, cashSessionId, ct: ct)
                .ConfigureAwait(false);
            // A resolver failure is returned with its own error, and no repository call is made.
            if (windowResult.IsFailure) return Result.Failure<PaymentReportDto>(windowResult.Error);
            var window = windowResult.Value;

            var methods = await _reporting
                .GetPaymentBreakdownAsync(window.StartUtc, window.EndUtc, branchId, window.CashSessionId, ct)
                .ConfigureAwait(false);

            // Refunds use the same UTC bounds, branch and cash session as the breakdown, so both
            // cover one period.
            var refund = await _reporting
                .GetDashboardRefundSummaryAsync(window.StartUtc, window.EndUtc, branchId, window.CashSessionId, ct)
                .ConfigureAwait(false);

            // For example, cash 100 and card 50 with refunds of 30 give a net of 120. With no
            // payment rows the total is 0 and the net is the negated refund amount, so it can be
            // negative.
            var total = methods.Sum(m => m.Amount);
            var dto = new PaymentReportDto(
                window.FromLocal,
                window.ToLocal,
                window.TimezoneId,
                methods.Select(m => new PaymentMethodDto(m.Method, m.Amount, m.Count)).ToList(),
                refund.Count,
                refund.Amount,
                total - refund.Amount);
            return Result.Success(dto);
        }
        catch (Exception ex)
        {
            // Logs the error with the caller's local dates and returns a generic error, not the
            // exception.
            _logger.LogError(ex, "Ödeme raporu üretilirken hata: {From}-{To}", fromLocal, toLocal);
            return Result.Failure<PaymentReportDto>(Error.UnexpectedGeneric());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
