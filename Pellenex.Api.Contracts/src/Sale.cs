/*
 * Immutable records carry a sale line and a kitchen ticket as read data, with kitchen and course
 * fields optional so producers lacking them can omit them.
 */
namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// The trailing kitchen, seat, prep, course and system-kind fields default to null, so positional
/// construction may stop after IsDeleted.
/// </summary>
public sealed record SaleItemReadDto(Guid Id, Guid TenantId, Guid SaleId, Guid ProductId, string BarcodeUsed, string ProductNameSnapshot, Guid UnitId, Guid TaxId, decimal Quantity, decimal UnitPrice, decimal LineDiscount, decimal TaxRate, decimal TaxAmount, bool TaxInclusive, decimal LineTotal, int LineNumber, string? Note, bool IsComplimentary, decimal? BaseUnitPrice, string? ModifierSignature, IReadOnlyList<SaleLineModifierDto> Modifiers, DateTime CreatedAtUtc, DateTime UpdatedAtUtc, long RowVersion, bool IsDeleted, string? KitchenStatus = null, int? SeatNo = null, string? PrepState = null, int? CourseNo = null, string? SystemKind = null);

/// <summary>
/// CourseNo defaults to null when a ticket has no course.
/// </summary>
public sealed record SaleSnapshotKitchenTicketDto(Guid Id, string Number, string Station, string Status, int? CourseNo = null);
