using System.Text.Json.Nodes;

namespace Pellenex.Application.Services.Ai;

public interface IRaltetraAiClient
{
    /// <summary>A credential exists.</summary>
    bool HasCredential { get; }

    /// <summary>
    /// No key is passed here; the client relies on its own credential, which HasCredential reports.
    /// </summary>
    Task<RaltetraCompletion> CompleteAsync(string kind, JsonNode input, CancellationToken ct);

    /// <summary>Reads the current AI credit balance.</summary>
    Task<AiCreditStatus> GetCreditAsync(CancellationToken ct);

    /// <summary>Records interest in AI credit.</summary>
    Task<AiCreditRequest> RequestCreditAsync(string package, string? note, CancellationToken ct);
}
