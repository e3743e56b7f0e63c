/*
 * Two immutable records describe a draft takeover: one as a single response, the other as a list
 * row with branch, device, table and user names added.
 */
using System;
namespace Pellenex.Api.Endpoints;
public sealed record DraftTakeoverResponse(Guid Id, Guid DeviceId, Guid? TableId, Guid FromUserId, Guid ToUserId, string LocalDraftId, int ItemCount, string? Reason, Guid? ApprovedBy, DateTime CreatedAtUtc, bool Replayed);
/// <summary>
/// Unlike the response record, this row has no Replayed flag; TableName is nullable alongside the
/// optional TableId.
/// </summary>
public sealed record DraftTakeoverListItem(Guid Id, Guid BranchId, Guid DeviceId, string DeviceName, Guid? TableId, string? TableName, Guid FromUserId, string FromUserName, Guid ToUserId, string ToUserName, string LocalDraftId, int ItemCount, string? Reason, Guid? ApprovedBy, DateTime CreatedAtUtc);
