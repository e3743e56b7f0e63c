/*
 * Request body whose groups bind straight to application-layer ComboGroupInput items.
 */
using Pellenex.Application.Services.Catalog;

namespace Pellenex.Api.Endpoints;

public sealed record SetComboRequest(IReadOnlyList<ComboGroupInput> Groups);
