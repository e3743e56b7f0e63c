/*
 * Request and response records for user-management calls: setting or changing a PIN, and returning
 * a user's details or upserted id.
 */
using Pellenex.Domain.Common;

namespace Pellenex.Api.Contracts.Dto;

public sealed record ResetUserPinRequest(string Pin);

public sealed record ChangeOwnPinRequest(string CurrentPin, string NewPin);

/// <summary>
/// CanEnterStock is false unless a caller passes it.
/// </summary>
public sealed record UserManagementResponse(
    Guid Id,
    string FullName,
    string Username,
    UserRole Role,
    bool IsActive,
    bool HasPin,
    bool CanEnterStock = false);

public sealed record UserUpsertedResponse(Guid Id);
