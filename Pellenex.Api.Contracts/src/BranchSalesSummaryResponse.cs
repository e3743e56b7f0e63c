using System;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Satış özeti — branch kırılımı.
/// </summary>
public sealed record BranchSalesSummaryResponse(
    Guid BranchId,
    string Code,
    string Name,
    int SalesCount,
    decimal Revenue);
