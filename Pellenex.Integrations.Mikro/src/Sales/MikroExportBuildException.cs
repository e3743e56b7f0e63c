using System.Text.Json;
using System.Text.Json.Serialization;
using Pellenex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace Pellenex.Integrations.Mikro.Sales;

/// <summary>
/// A sale could not be built into an export.
/// </summary>
public sealed class MikroExportBuildException : Exception
{
    /// <summary>
    /// Only a message is kept; no inner exception is attached for callers to inspect.
    /// </summary>
    public MikroExportBuildException(string message) : base(message) { }
}
