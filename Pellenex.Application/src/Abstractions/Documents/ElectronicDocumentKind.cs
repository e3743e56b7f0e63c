namespace Pellenex.Application.Abstractions.Documents;

/// <summary>Kind of electronic document to issue.</summary>
public enum ElectronicDocumentKind
{
    /// <summary>
    /// Explicit numbers, and EArsiv is zero, so an unset kind reads as EArsiv.
    /// </summary>
    EArsiv = 0,
    EFatura = 1,
}
