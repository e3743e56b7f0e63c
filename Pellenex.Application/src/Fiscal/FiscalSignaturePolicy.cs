/*
 * Holds whether an agent signature is required; by default it is not.
 */
namespace Pellenex.Application.Fiscal;

/// <summary>ÖKC Agent imzası politikası.</summary>
public sealed record FiscalSignaturePolicy(bool RequireAgentSignature)
{
    public static FiscalSignaturePolicy Default { get; } = new(RequireAgentSignature: false);
}
