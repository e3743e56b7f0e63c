namespace Pellenex.Application.Services.Reporting;

/// <summary>Bir fire/zayiat kaynağının bir kaydı.</summary>
/// <remarks>
/// <see cref="ReasonLabel"/>, <see cref="ReasonCodeLabels"/> üzerinden çözümlenir (kuru enum kodunun
/// rapor çıktısında İngilizce sızmasını engeller).
/// </remarks>
public sealed record PortionWasteEntry(
    string Source,
    Guid ReferenceId,
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    string ReasonCode,
    decimal? Cost,
    decimal? EstimatedCost,
    string CostStatus,
    DateTime OccurredAtUtc)
{
    /// <summary>Sebebin Türkçe karşılığı (bkz. <see cref="ReasonCodeLabels"/>).</summary>
    public string ReasonLabel => ReasonCodeLabels.Label(ReasonCode);
}

/// <summary>Fire/zayiat kaynağının kod başına özeti.</summary>
public sealed record PortionWasteSummary(
    string Source,
    string ReasonCode,
    int EntryCount,
    decimal Cost,
    decimal? EstimatedCost,
    string CostStatus)
{
    /// <summary>
    /// Resolved through ReasonCodeLabels on every read, as on PortionWasteEntry, so only the raw
    /// code is stored. With no backing field, the label plays no part in record equality or
    /// deconstruction, and a with-copy that changes ReasonCode gets the matching label.
    /// </summary>
    public string ReasonLabel => ReasonCodeLabels.Label(ReasonCode);
}

/// <summary>Bir portion ürünü için üretim koşularının özeti.</summary>
public sealed record PortionProductionSummary(
    Guid ProductId,
    string ProductName,
    int RunCount,
    decimal Quantity,
    decimal ProducedQuantity,
    decimal TotalCost,
    bool CostKnown);

/// <summary>Bir portion ürününün maliyet/kar toplamları.</summary>
public sealed record PortionCostTotals(
    decimal SoldQuantity,
    decimal NetRevenue,
    decimal ConsumptionCost,
    decimal? EstimatedCost,
    decimal GrossProfit,
    decimal? MarginPercent,
    decimal CompQuantity,
    decimal CompCost,
    decimal WasteCost,
    decimal ProductionCost);
