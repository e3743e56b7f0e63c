/*
 * Resolves tenant entries by id or by code and exposes the full list.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Application.Abstractions.Tenancy;

public interface ITenantRegistry
{
    TenantRegistryEntry Resolve(Guid tenantId);
    TenantRegistryEntry ResolveByCode(string code);
    IReadOnlyList<TenantRegistryEntry> All { get; }
}
