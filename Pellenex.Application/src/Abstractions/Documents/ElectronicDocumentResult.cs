namespace Pellenex.Application.Abstractions.Documents;

/// <summary>Outcome of issuing an electronic document.</summary>
public sealed record ElectronicDocumentResult(bool Issued, string? DocumentId, string? Message);
