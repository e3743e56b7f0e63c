namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Datos para bloquear o desbloquear una gift card puntual.
/// </summary>
/// <param name="Number">Número de la gift card afectada; obligatorio.</param>
/// <param name="Block">true para bloquear; false para desbloquear.</param>
/// <param name="Reason">Motivo asociado a la operación; obligatorio al bloquear.</param>
public sealed record BlockGiftCardRequest(string Number, bool Block, string? Reason = null);
