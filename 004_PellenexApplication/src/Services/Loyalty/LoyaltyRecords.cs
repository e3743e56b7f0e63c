namespace Pellenex.Application.Services.Loyalty;

/// <summary>
/// CORE-089: program ayarlarının düzenleme girdisi (owner kesin parametreleri).
/// </summary>
public sealed record LoyaltyProgramInput(
    Guid? BranchId,
    decimal EarnPointsPerTry,
    decimal RedeemTryPerPoint,
    int MinRedeemPoints,
    decimal MaxRedeemRatio,
    int? ExpireMonths,
    bool IsActive);

/// <summary>CORE-089: program okuma modeli.</summary>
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

/// <summary>CORE-089: rıza kaydı/güncelleme girdisi.</summary>
public sealed record ConsentInput(
    string Purpose,
    bool Granted,
    string? TextVersion,
    string Source);
