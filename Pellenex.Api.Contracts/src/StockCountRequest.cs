namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Datos opcionales para dar nombre o referencia interna al conteo que va a comenzar.
/// </summary>
/// <param name="Name">Nombre opcional del conteo.</param>
/// <param name="Note">Nota opcional del conteo.</param>
public sealed record StartStockCountRequest(string? Name, string? Note);

/// <summary>
/// Datos para registrar o corregir la cantidad contada de un producto dentro de un conteo abierto.
/// </summary>
/// <param name="ProductId">Identificador del producto del catálogo a contar.</param>
/// <param name="CountedQty">Cantidad encontrada físicamente en la tienda.</param>
public sealed record UpsertStockCountItemRequest(Guid ProductId, decimal CountedQty);
