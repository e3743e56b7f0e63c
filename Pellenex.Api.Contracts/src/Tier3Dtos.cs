/*
 * Declares immutable request records for adding, seating and removing waitlist entries, plus the
 * entry record returned for each entry; only PartySize on the add request is required, and every
 * other request field defaults to null.
 */
using System.Collections.Generic;

namespace Pellenex.Api.Contracts.Dto;

public sealed record AddWaitlistRequest(int PartySize, string? CustomerName = null, string? CustomerPhone = null, string? Note = null, int? QuotedWaitMinutes = null, System.Guid? RequestId = null);

public sealed record SeatWaitlistRequest(IReadOnlyList<System.Guid>? TableIds = null, int? GuestCount = null, System.Guid? RequestId = null);

public sealed record RemoveWaitlistRequest(string? Reason = null, System.Guid? RequestId = null);

/// <summary>
/// The phone and its masked form, and Note and HasNote, are separate positional values, so nothing
/// in this record keeps each pair consistent.
/// </summary>
public sealed record WaitlistEntryDto(
    System.Guid Id,
    int Position,
    int PartySize,
    string? CustomerName,
    string? CustomerPhone,
    string? CustomerPhoneMasked,
    string? Note,
    bool HasNote,
    int? QuotedWaitMinutes,
    string Status,
    System.Guid? VisitId,
    System.DateTime CreatedAtUtc,
    int WaitingMinutes,
    System.DateTime? ClosedAtUtc,
    System.DateTime? PiiErasedAtUtc,
    long RowVersion);
