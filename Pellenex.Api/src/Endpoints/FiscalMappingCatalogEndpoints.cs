/*
 * Request and response records for a device's fiscal section mappings; the response lists one set
 * keyed by tax rate and one keyed by category, using a single item shape.
 */
namespace Pellenex.Api.Endpoints;

public sealed record FiscalSectionMapResponse(Guid Id, int TaxRateBp, Guid? CategoryId, int SectionNo);
public sealed record FiscalSectionMapsResponse(
    string DeviceSerialNo,
    IReadOnlyList<FiscalSectionMapResponse> Rates,
    IReadOnlyList<FiscalSectionMapResponse> Categories);
/// <summary>
/// SectionNo is nullable here, unlike in FiscalCategoryMapRequest, so a rate item may carry no
/// section number.
/// </summary>
public sealed record FiscalRateMapItem(int TaxRateBp, int? SectionNo);
public sealed record FiscalRateMapsRequest(IReadOnlyList<FiscalRateMapItem> Rates);
public sealed record FiscalCategoryMapRequest(int TaxRateBp, int SectionNo);
