/*
 * Immutable positional record holding a required flag, a kind string, a header map and a note.
 */
namespace Pellenex.Integrations.Mikro.EBelge;

/// <summary>
/// Record equality compares Header by reference, not by its entries.
/// </summary>
public sealed record EdocPlan(bool Required, string Kind, IReadOnlyDictionary<string, object> Header, string Note);
