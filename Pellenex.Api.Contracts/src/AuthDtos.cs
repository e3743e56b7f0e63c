/*
 * Sealed positional records that carry authentication request and response data. They compare by
 * value, and any optional parameter that is left out defaults to null or false.
 */
using Pellenex.Domain.Common;

namespace Pellenex.Api.Contracts.Dto;

public sealed record ActivateLicenseRequest(string Token);
public sealed record PinLoginRequest(
    string Pin,
    Guid? BranchId = null,
    string? DeviceId = null,
    string? DeviceName = null,
    bool RememberMe = false);

/// <summary>
/// Unlike PinLoginRequest, Token and DeviceId are required here, and BranchId moves to the end.
/// </summary>
public sealed record RememberLoginRequest(
    string Token,
    string DeviceId,
    string? DeviceName = null,
    Guid? BranchId = null);

public sealed record StepUpRequest(string Pin);

public sealed record RememberRevokeRequest(string Token, string DeviceId);

public sealed record RememberPolicyResponse(bool Allowed);

public sealed record UserSummaryResponse(
    Guid Id,
    string DisplayName,
    UserRole Role,
    bool CanEnterStock = false,
    IReadOnlyList<string>? Capabilities = null);

/// <summary>
/// RememberToken stays null unless a caller passes one.
/// </summary>
public sealed record AuthResponse(string Token, DateTime ExpiresAtUtc, UserSummaryResponse User, string? RememberToken = null);
