/*
 * Immutable record of one modifier option chosen for a table's draft.
 */
namespace Pellenex.Application.Services.Tables;

public sealed record TableDraftModifier(
    Guid GroupId,
    Guid OptionId,
    string GroupName,
    string OptionName,
    decimal PriceDelta,
    bool IsPortion);
