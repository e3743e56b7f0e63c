/*
 * Records for incoming tips, stored tips with their recipient and time, and a sale's recorded
 * tips.
 */
namespace Pellenex.Application.Services.Sales;

public sealed record TipInput(string Method, decimal Amount);

public sealed record SaleTipDto(Guid Id, string Method, decimal Amount, Guid RecipientUserId, DateTime ReceivedAtUtc);

public sealed record RecordTipsResult(Guid SaleId, IReadOnlyList<SaleTipDto> Tips);
