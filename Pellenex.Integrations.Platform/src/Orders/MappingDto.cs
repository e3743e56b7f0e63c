/*
 * Immutable record pairing a remote code with a product id; ProductName may be null.
 */
using System;

namespace Pellenex.Integrations.Platform.Orders;

public sealed record MappingDto(Guid Id, string RemoteCode, Guid ProductId, string? ProductName);
