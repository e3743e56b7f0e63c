/*
 * Declares the inputs for waste and production stock entries, each keyed by a client request id.
 * It also declares a view of one stock movement that carries a product name, a movement type as
 * text and an optional unit cost.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Inventory;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Inventory;

/// <summary>İmha/zayi ve üretim girişleri; RequestId istemcinin istek kimliğidir.</summary>
public sealed record StockWasteInput(Guid RequestId, Guid ProductId, decimal Quantity,
    string? ReasonCode, string? Note, bool AsRecipe);
public sealed record ProductionInput(Guid RequestId, Guid ProductId, decimal Quantity);
public sealed record StockDocumentMovementView(Guid ProductId, string ProductName, string Type,
    decimal Quantity, decimal? UnitCost);
