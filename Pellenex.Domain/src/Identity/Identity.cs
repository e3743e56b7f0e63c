using Pellenex.Domain.Common;

namespace Pellenex.Domain.Identity;

/// <summary>A staff user; PinHash and PasswordHash hold hashes only.</summary>
public sealed class User : EntityBase
{
    public string FullName { get; set; } = string.Empty;
    public string? Username { get; set; }
    public string? PinHash { get; set; }
    public string? PasswordHash { get; set; }
    public UserRole Role { get; set; }
    public bool IsActive { get; set; }
    public bool CanEnterStock { get; set; }
    public DateTime? LastLoginAtUtc { get; set; }
}

/// <summary>A paired device of a branch; only its secret's hash is stored. RevokedAtUtc set means revoked.</summary>
public sealed class Device : EntityBase
{
    public Guid BranchId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string? Platform { get; set; }
    public string? AppVersion { get; set; }
    public string SecretHash { get; set; } = string.Empty;
    public DateTime PairedAtUtc { get; set; }
    public Guid? PairedBy { get; set; }
    public DateTime? LastSeenAtUtc { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public Guid? RevokedBy { get; set; }
    public string? RevokeReason { get; set; }
}

/// <summary>A one-time device pairing code; only its hash is stored.</summary>
public sealed class DevicePairingCode : EntityBase
{
    public Guid BranchId { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string? DeviceName { get; set; }
    public string CodeHash { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime? UsedAtUtc { get; set; }
    public int FailedAttempts { get; set; }
}

/// <summary>Record of a user taking over another user's local table draft on a device.</summary>
public sealed class DraftTakeover : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid DeviceId { get; set; }
    public Guid? TableId { get; set; }
    public Guid FromUserId { get; set; }
    public Guid ToUserId { get; set; }
    public string LocalDraftId { get; set; } = string.Empty;
    public int ItemCount { get; set; }
    public string? Reason { get; set; }
    public Guid? ApprovedBy { get; set; }
}
