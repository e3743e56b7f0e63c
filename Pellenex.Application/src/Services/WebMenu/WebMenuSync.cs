/*
 * Immutable records for web menu sync: ordering settings, image references and relay pull results.
 * Only the ordering and table records pin their JSON names; the others take names from the
 * serializer's options.
 */
using System.Text.Json.Serialization;

namespace Pellenex.Application.Services.WebMenu;

public sealed record WebMenuTable(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("digest")] string Digest);

public sealed record WebMenuOrdering(
    [property: JsonPropertyName("orders")] bool Orders,
    [property: JsonPropertyName("calls")] bool Calls,
    [property: JsonPropertyName("tables")] IReadOnlyList<WebMenuTable> Tables);

public sealed record WebMenuImageRef(Guid ProductId, string Sha256, string ContentType, long Size);

/// <summary>
/// Note is the only nullable field in a relay line.
/// </summary>
public sealed record RelayLine(Guid ProductId, IReadOnlyList<Guid> OptionIds, int Quantity, string? Note);

public sealed record RelayQueued(
    Guid Ref,
    string Kind,
    Guid RequestId,
    string SessionKey,
    string Digest,
    string CallKind,
    IReadOnlyList<RelayLine> Lines);

public sealed record RelayOpen(Guid Ref, Guid RequestId, string SessionKey, string Status);

/// <summary>
/// One pull result carries the enabled flag along with both the queued and the open relay lists.
/// </summary>
public sealed record RelayPull(
    bool Enabled,
    IReadOnlyList<RelayQueued> Queued,
    IReadOnlyList<RelayOpen> Open);
