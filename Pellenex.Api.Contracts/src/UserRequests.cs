using Pellenex.Domain.Common;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>Yeni kullanıcı oluşturma isteği gövdesi.</summary>
public sealed record CreateUserRequest(
    string FullName,
    string Username,
    UserRole Role,
    string Pin,
    bool CanEnterStock = false);

/// <summary>Kullanıcı güncelleme isteği gövdesi.</summary>
public sealed record UpdateUserRequest(
    string FullName,
    string Username,
    UserRole Role,
    bool IsActive,
    bool? CanEnterStock = null);
