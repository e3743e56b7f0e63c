namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Resolved logo image bytes + content type for the anonymous /logo endpoint.</summary>
public sealed record QrMenuLogo(byte[] Data, string ContentType, int Version);
