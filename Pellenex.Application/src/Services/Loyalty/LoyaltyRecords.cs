namespace Pellenex.Application.Services.Loyalty;

/// <summary>
/// Program ayarlarının düzenleme girdisi (owner kesin parametreleri).
/// </summary>
public sealed record LoyaltyProgramInput(
    Guid? BranchId,
    decimal EarnPointsPerTry,
    decimal RedeemTryPerPoint,
    int MinRedeemPoints,
    decimal MaxRedeemRatio,
    int? ExpireMonths,
    bool IsActive);

/// <summary>Program okuma modeli.</summary>
public sealed record LoyaltyProgramView(
    Guid? Id,
    Guid? BranchId,
    decimal EarnPointsPerTry,
    decimal RedeemTryPerPoint,
    int MinRedeemPoints,
    decimal MaxRedeemRatio,
    int? ExpireMonths,
    bool IsActive,
    bool Configured);

/// <summary>Rıza kaydı/güncelleme girdisi.</summary>
public sealed record ConsentInput(
    string Purpose,
    bool Granted,
    string? TextVersion,
    string Source);
