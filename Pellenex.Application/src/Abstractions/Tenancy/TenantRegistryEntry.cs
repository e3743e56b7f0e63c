/*
 * One tenant's registry record: id, code, name, local and optional remote connection strings.
 */
namespace Pellenex.Application.Abstractions.Tenancy;

public sealed record TenantRegistryEntry(
    Guid TenantId,
    string Code,
    string Name,
    string LocalConnectionString,
    string? RemoteConnectionString = null);
