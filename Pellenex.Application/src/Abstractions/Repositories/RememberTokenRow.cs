namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>"Beni hatırla" tokenı: ham token değil özeti (TokenHash) ve PIN parmak izi saklanır.</summary>
public sealed class RememberTokenRow
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public string TokenHash { get; set; } = string.Empty;
    public string PinFingerprint { get; set; } = string.Empty;
    public DateTime LastUsedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public Guid CreatedBy { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public Guid UpdatedBy { get; set; }
    public long RowVersion { get; set; }
}
