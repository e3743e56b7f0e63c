namespace Pellenex.Application.Services.Ai;

/// <summary>
/// One translated entity for client preview: the shape the client renders.
/// </summary>
public sealed record AiTranslateProposal(string EntityType, Guid EntityId,
    string Language, string Name, string? Description);

/// <summary>Result of a translate run, including the metered-usage estimate
/// and the number of parts the batch was split into.</summary>
public sealed record AiTranslateResult(IReadOnlyList<AiTranslateProposal> Proposals,
    decimal EstimatedCostUsd, int InputTokens, int OutputTokens,
    int? CreditBalance = null, int Parts = 0);

/// <summary>Estimate for "Translate missing languages", made before any
/// provider call: item count, part count, credits and a source marker.</summary>
public sealed record AiTranslateEstimate(int Items, int Parts, int Credits, string Source);
