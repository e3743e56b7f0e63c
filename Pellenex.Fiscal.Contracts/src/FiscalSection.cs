namespace Pellenex.Fiscal.Contracts;

/// <summary>
/// A section (department) reported by the fiscal body, with its tax rate in basis points
/// and an optional limit in kuruş.
/// </summary>
public sealed record FiscalSection(int SectionNo, string Name, int TaxRateBp, long? LimitKurus = null);
