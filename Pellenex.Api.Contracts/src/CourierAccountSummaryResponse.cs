/*
 * Immutable summary for one business date and UTC start/end window, with a payment flag and the
 * courier rows.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CourierAccountSummaryResponse(
    string BusinessDate,
    DateTime StartUtc,
    DateTime EndUtc,
    bool PaymentBlockedByFiscal,
    IReadOnlyList<CourierAccountRowResponse> Couriers);
