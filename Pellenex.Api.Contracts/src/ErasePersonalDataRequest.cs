namespace Pellenex.Api.Contracts.Dto;

/// <summary>KVKK kişisel veri silme talebi.</summary>
public sealed record ErasePersonalDataRequest(Guid? RequestId = null);
