using System.Text.Json.Serialization;
using Pellenex.Domain.Common;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// One line of a POS cart, already priced and aggregated by the client. The backend keeps
/// a unit-price *snapshot* on save but never trusts the client's totals — it recomputes.
///
/// The optional seat, course and combo fields (<see cref="SeatNo"/>, <see cref="CourseNo"/>,
/// <see cref="ComboOptionIds"/>, <see cref="ComboKey"/>, <see cref="ComboHeader"/>) are left
/// out of the JSON when null, so a line without them serialises exactly as before.
/// </summary>
public sealed record CartLineDto(
    Guid ProductId,
    Guid UnitId,
    Guid TaxId,
    string  ProductName,
    decimal UnitPrice,
    decimal Quantity,
    decimal LineDiscount = 0m,
    string?  Note = null,
    IReadOnlyList<Guid>? ModifierOptionIds = null,
    bool PriceOverride = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int?  SeatNo  = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int?  CourseNo = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<Guid>? ComboOptionIds = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? ComboKey    = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? ComboHeader = null);

/// <summary>
/// Notice about a catalogue item whose price or availability changed. CurrentPrice and
/// UnavailableUntilUtc default to null, so a notice may carry either, both or neither. Unlike the
/// optional fields of CartLineDto, they carry no JsonIgnore, so a null here is still written to the
/// JSON as null. The DateTime type itself does not enforce the UTC kind that UnavailableUntilUtc
/// names.
/// </summary>
public sealed record CatalogChangedLine(
    int     Index,
    Guid    ProductId,
    string  ProductName,
    string  Reason,
    decimal? CurrentPrice = null,
    DateTime? UnavailableUntilUtc = null);

/// <param name="GiftCardNumber">GiftCard method only: the physical / printed card number the
/// client redeemed. Null for every non-gift-card method.</param>
public sealed record PaymentDto(
    PaymentMethod Method,
    decimal Amount,
    decimal ChangeGiven,
    string? TerminalRef,
    Guid? CustomerId = null,
    // The configured PaymentMethod this line was tendered with. Null for a POS that hasn't
    // re-pulled the catalogue.
    Guid? PaymentMethodId = null,
    string? ForeignCurrency = null,
    decimal? ForeignAmount = null,
    decimal? ExchangeRate = null,
    string? GiftCardNumber = null);
