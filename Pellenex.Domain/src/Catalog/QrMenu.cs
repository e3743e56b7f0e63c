using Pellenex.Domain.Common;

namespace Pellenex.Domain.Catalog;

/// <summary>A published menu snapshot of a branch; Version counts up per branch, IsHq marks a hub publication.</summary>
public sealed class MenuPublication : EntityBase
{
    public Guid BranchId { get; set; }
    public int Version { get; set; }
    public DateTime PublishedAtUtc { get; set; }
    public Guid PublishedBy { get; set; }
    public string? Note { get; set; }
    public string ContentHash { get; set; } = string.Empty;
    public string ContentJson { get; set; } = string.Empty;
    public bool IsHq { get; set; }
}

/// <summary>Look of a branch's guest QR menu; the logo is kept apart and never loaded here.</summary>
public sealed class QrMenuTheme : EntityBase
{
    public Guid BranchId { get; set; }
    public string Preset { get; set; } = string.Empty;
    public string AccentColor { get; set; } = string.Empty;
    public string BackgroundColor { get; set; } = string.Empty;
    public string Font { get; set; } = string.Empty;
    public string Layout { get; set; } = string.Empty;
    public string Corners { get; set; } = string.Empty;
    public string? WelcomeText { get; set; }
    public string? FooterNote { get; set; }
    public bool ShowMenuVersion { get; set; }
}

/// <summary>QR menu token of a branch or table; only its hash is stored.</summary>
public sealed class QrMenuToken : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid? TableId { get; set; }
    public string TokenHash { get; set; } = string.Empty;
    public string? Label { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public Guid? RevokedBy { get; set; }
    public bool IsRevoked => RevokedAtUtc is not null;
}

/// <summary>A guest's session at a table opened from a QR token; only the secret's hash is stored.</summary>
public sealed class QrTableSession : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid TableId { get; set; }
    public Guid VisitId { get; set; }
    public Guid TokenId { get; set; }
    public string SecretHash { get; set; } = string.Empty;
    public DateTime LastSeenAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
}

/// <summary>A guest order from a QR session waiting for staff; Status is Pending, then Accepted or Rejected.</summary>
public sealed class QrOrderRequest : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid SessionId { get; set; }
    public Guid TableId { get; set; }
    public Guid VisitId { get; set; }
    public Guid RequestId { get; set; }
    public string? LinesJson { get; set; }
    public string? PayloadHash { get; set; }
    public string Status { get; set; } = string.Empty;
    public bool AcceptHold { get; set; }
    public Guid? DecidedBy { get; set; }
    public DateTime? DecidedAtUtc { get; set; }
    public string? RejectReason { get; set; }
    public Guid? SaleId { get; set; }
}
