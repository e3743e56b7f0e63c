namespace Pellenex.Api.Contracts.Dto;

/// <summary>Resim yukleme yanit tipi. Yeni <see cref="ProductManagementItemDto.ImageVersion"/>; istemci kendi onbellek anahtarini guncelleyebilsin diye.</summary>
public sealed record ProductImageResponse(int ImageVersion);
