/*
 * Defines the two table call kinds, a parser that maps trimmed, case-insensitive input to one of
 * them or null, and records for a guest call's outcome and a view of one table call.
 */
using Pellenex.Application.Services.Catalog;
using Pellenex.Shared;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Realtime;

/// <summary>
/// Masa çağrı türleri için sabitler.
/// </summary>
public static class TableCallKinds
{
    /// <summary>
    /// Parse returns these exact constants, so " call " is trimmed, matched and returned as "Call".
    /// </summary>
    public const string Call = "Call";
    public const string Bill = "Bill";

    /// <returns>Sabitlerden biri ise o, değilse <c>null</c>.</returns>
    public static string? Parse(string? kind) => kind?.Trim() switch
    {
        var k when string.Equals(k, Call, StringComparison.OrdinalIgnoreCase) => Call,
        var k when string.Equals(k, Bill, StringComparison.OrdinalIgnoreCase) => Bill,
        _ => null,
    };
}

public sealed record GuestCallResult(
    GuestCallOutcome Outcome,
    string Message,
    string? Kind);

public sealed record TableCallView(
    Guid Id,
    Guid TableId,
    string TableCode,
    string TableName,
    string Kind,
    string Status,
    DateTime CreatedAtUtc,
    DateTime? AcknowledgedAtUtc,
    string? AcknowledgedByName);
