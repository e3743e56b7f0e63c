namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Datos para cancelar un lote completo de gift cards con motivo obligatorio.
/// </summary>
/// <param name="Reason">Motivo de cancelación; obligatorio.</param>
public sealed record CancelGiftCardBatchRequest(string Reason);
