namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Identificador del conteo recién creado para poder registrar los productos encontrados en el piso.
/// </summary>
/// <param name="Id">Identificador del conteo creado.</param>
public sealed record StockCountCreatedResponse(Guid Id);
