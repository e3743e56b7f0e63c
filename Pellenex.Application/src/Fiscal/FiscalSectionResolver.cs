namespace Pellenex.Application.Fiscal;

using System.Globalization;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

/// <summary>
/// Resolves the device fiscal section (KDV line) for a product: a per-product assignment wins
/// when the device has that section number at the product's rate; then a category map; otherwise
/// match by VAT rate — TEKEL for fixed-price tobacco products, normal section (not TEKEL) for the
/// rest, with a rate-wide map as fallback. Several matches is an issue and asks for an assignment.
/// </summary>
public static class FiscalSectionResolver
{
    /// <summary>
    /// Names are upper-cased under tr-TR and then compared ordinally, so "Tekel" or "tekel" in a
    /// section name matches as well.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Whether the section is the TEKEL (fixed-price tobacco) section by name — e.g. "TEKEL
    /// SECTION".
    /// </summary>
    /// <param name="section">Device section.</param>
    /// <returns>True for the fixed-price section.</returns>
    public static bool IsTekel(Pellenex.Fiscal.Contracts.FiscalSection section)
        => section.Name.ToUpper(Tr).Contains("TEKEL", StringComparison.Ordinal);

    /// <summary>
    /// Classifies how the product's section (KDV line) is determined — null when an assignment
    /// applies or the single VAT-rate match is already unique. Several matches (or none) is an
    /// issue that asks for an assignment. Used to flag products that need a one-time section choice.
    /// </summary>
    /// <param name="product">Product shape: name, VAT rate, fixed-price flag, optional assignment.</param>
    /// <param name="sections">Sections reported by the device driver.</param>
    /// <param name="maps">Category and rate-wide VAT maps.</param>
    /// <returns>The issue kind, or null when the section is determined.</returns>
    public static FiscalSectionIssueKind? Classify(FiscalSectionQuery product, IReadOnlyList<Pellenex.Fiscal.Contracts.FiscalSection> sections, IReadOnlyList<FiscalSectionMapEntry>? maps = null)
        => Evaluate(product, sections, maps).Kind;

    /// <summary>
    /// Resolves the device fiscal section for one product.
    /// </summary>
    /// <param name="product">Product shape: name, VAT rate, fixed-price flag, optional assignment.</param>
    /// <param name="sections">Sections reported by the device driver.</param>
    /// <param name="maps">Category and rate-wide VAT maps; a category map wins over the rate match.</param>
    /// <returns>The resolved section number.</returns>
    public static Result<int> Resolve(FiscalSectionQuery product, IReadOnlyList<Pellenex.Fiscal.Contracts.FiscalSection> sections, IReadOnlyList<FiscalSectionMapEntry>? maps = null)
    {
        var outcome = Evaluate(product, sections, maps);

        // Outcome carries either a section number or an issue with its message. A null number
        // always means failure with that message.
        return outcome.SectionNo is not { } sectionNo
            ? Fail(outcome.Message)
            : Result.Success(sectionNo);
    }

    private static Outcome Evaluate(
        FiscalSectionQuery product,
        IReadOnlyList<Pellenex.Fiscal.Contracts.FiscalSection> sections,
        IReadOnlyList<FiscalSectionMapEntry>? maps)
    {
        string rate = FiscalUnits.FormatRate(product.TaxRateBp);

        // Explicit assignment wins and is never overridden; it must still point at a section of
        // the right VAT rate, so a stale number is an issue.
        if (product.OverrideSectionNo is { } overrideNo)
        {
            // If the device reports the same number twice, the first section wins. Here and in
            // CheckMapped, only existence and rate are checked.
            var assigned = sections.FirstOrDefault(s => s.SectionNo == overrideNo);
            if (assigned is null)
            {
                return new Outcome(null, FiscalSectionIssueKind.AssignedInvalid,
                    $"{product.ProductName}: atanan {overrideNo} numaralı kısım cihazda yok, ÖKC ayarlarından kısım seçin.");
            }

            return assigned.TaxRateBp == product.TaxRateBp
                ? new Outcome(overrideNo, null, null)
                : new Outcome(
                    null,
                    FiscalSectionIssueKind.AssignedInvalid,
                    $"{product.ProductName}: atanan {overrideNo} numaralı kısım cihazda {FiscalUnits.FormatRate(assigned.TaxRateBp)}, ürün {rate}; ÖKC ayarlarından kısım seçin.");
        }

        // Category map next; the number must still match the rate and exist on device.
        if (product.CategoryId is { } categoryId
            && maps?.FirstOrDefault(m => m.CategoryId == categoryId && m.TaxRateBp == product.TaxRateBp)
                is { } mapped)
        {
            // A category map only counts at the product's own rate. A map for the category at
            // another rate is ignored and resolution falls through to rate matching. A mapped
            // section is not filtered by the TEKEL rule.
            return CheckMapped(product, sections, mapped.SectionNo, "kategori eşlemesindeki");
        }

        var matches = sections.Where(s => s.TaxRateBp == product.TaxRateBp).ToList();
        // Fixed-price products only consider TEKEL sections, and all others exclude them. So with
        // sections 1 (normal) and 2 (TEKEL) at one rate, a normal product gets 1 and a tobacco
        // product gets 2.
        var candidates = product.IsFixedPrice
            ? matches.Where(IsTekel).ToList()
            : matches.Where(s => !IsTekel(s)).ToList();

        // A unique candidate resolves before the rate-wide map is read. That map therefore only
        // applies when zero or several candidates remain.
        if (candidates.Count == 1)
        {
            return new Outcome(candidates[0].SectionNo, null, null);
        }

        // Rate-wide map when the rate match is not exactly one section — none at this rate, or
        // several; the assigned override is never bypassed.
        if (maps?.FirstOrDefault(m => m.CategoryId is null
            && m.TaxRateBp == product.TaxRateBp) is { } fallback)
        {
            // The rate-wide entry also skips the TEKEL filter, so it can name any section at the
            // product's rate.
            return CheckMapped(product, sections, fallback.SectionNo, "oran eşlemesindeki");
        }

        // This point is reached only when no rate-wide map exists for this rate.
        if (candidates.Count > 1)
        {
            return new Outcome(
                null,
                FiscalSectionIssueKind.MultipleSections,
                product.ProductName + ": " + rate + " için cihazda birden fazla kısım var, ÖKC ayarlarından kısım seçin.");
        }

        // No candidate at all. A fixed-price product gets its own message, because non-TEKEL
        // sections at this rate may still exist but are never used for it.
        return product.IsFixedPrice
            ? new Outcome(
                null,
                FiscalSectionIssueKind.NoSection,
                product.ProductName + ": sabit fiyatlı (tekel) ürün için cihazda " + rate + " TEKEL kısmı yok, ÖKC ayarlarından kısım seçin.")
            : new Outcome(
                null,
                FiscalSectionIssueKind.NoSection,
                product.ProductName + ": " + rate + " için cihazda kısım yok, ÖKC ayarlarından kısım seçin.");
    }

    /// <summary>
    /// Validates a map-named (or fallback) section against the device: must exist and match the
    /// product's rate — a stale number is an issue, never a silent mismatch sent to the device.
    /// </summary>
    /// <param name="product">Product shape.</param>
    /// <param name="sections">Device sections.</param>
    /// <param name="sectionNo">Named section number.</param>
    /// <param name="source">Source label for messages ("kategori eşlemesindeki", "oran eşlemesindeki").</param>
    /// <returns>Resolved number or the matching issue.</returns>
    private static Outcome CheckMapped(FiscalSectionQuery product, IReadOnlyList<Pellenex.Fiscal.Contracts.FiscalSection> sections, int sectionNo, string source)
    {
        string rate = FiscalUnits.FormatRate(product.TaxRateBp);
        // The map's number is looked up on the device and never sent unchecked. A missing or
        // wrong-rate section yields AssignedInvalid, the same kind as a stale explicit assignment.
        var mapped = sections.FirstOrDefault(s => s.SectionNo == sectionNo);
        if (mapped is null)
        {
            return new Outcome(null, FiscalSectionIssueKind.AssignedInvalid,
                $"{product.ProductName}: {source} {sectionNo} numaralı kısım cihazda yok, ÖKC ayarlarından kısım seçin.");
        }

        return mapped.TaxRateBp == product.TaxRateBp
            ? new Outcome(sectionNo, null, null)
            : new Outcome(
                null,
                FiscalSectionIssueKind.AssignedInvalid,
                $"{product.ProductName}: {source} {sectionNo} numaralı kısım cihazda {FiscalUnits.FormatRate(mapped.TaxRateBp)}, ürün {rate}; ÖKC ayarlarından kısım seçin.");
    }

    /// <summary>
    /// In every path here, either SectionNo is set with Kind and Message null, or SectionNo is null
    /// with both Kind and Message set.
    /// </summary>
    private readonly record struct Outcome(int? SectionNo, FiscalSectionIssueKind? Kind, string? Message);

    private static Result<int> Fail(string? message)
        => Result.Failure<int>(Error.Validation(message));
}

/// <summary>
/// Product aspects the resolver needs.
/// </summary>
/// <param name="ProductName">Display name for issues.</param>
/// <param name="TaxRateBp">VAT rate in basis points.</param>
/// <param name="IsFixedPrice">Fixed-price tobacco (match the device's TEKEL section).</param>
/// <param name="OverrideSectionNo">Explicit section assignment.</param>
/// <param name="CategoryId">Stock category (folder) id — used by category maps.</param>
public sealed record FiscalSectionQuery(
    string ProductName,
    int TaxRateBp,
    bool IsFixedPrice,
    int? OverrideSectionNo,
    Guid? CategoryId = null);

/// <summary>
/// A VAT map entry binding a fiscal section number to a rate, for one stock category or rate-wide.
/// </summary>
/// <param name="Id">Map entry id.</param>
/// <param name="TaxRateBp">VAT rate the entry applies to.</param>
/// <param name="CategoryId">Stock category id; null for a rate-wide map.</param>
/// <param name="SectionNo">Fiscal section number (KDV line).</param>
public sealed record FiscalSectionMapEntry(Guid Id, int TaxRateBp, Guid? CategoryId, int SectionNo);
