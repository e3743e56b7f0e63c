namespace Pellenex.Api.Endpoints;

/// <summary>Ürünü geçici olarak satışa kapatma / açma isteği.</summary>
public sealed record ProductAvailabilityRequest(bool Unavailable, DateTime? UntilUtc = null, string? Reason = null);

/// <summary>Menü yayınlama isteği (isteğe bağlı not).</summary>
public sealed record MenuPublicationRequest(string? Note = null);
