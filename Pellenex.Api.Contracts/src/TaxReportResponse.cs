using System;
using System.Collections.Generic;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// KDV özeti çıktısı: oran bazında matrah ve vergi satırları
/// (<see cref="Rates"/>);
/// <see cref="TotalBase"/> = matrah toplamı;
/// <see cref="TotalTax"/> = vergi toplamı.
/// </summary>
public sealed record TaxReportResponse(
    DateOnly FromDate,
    DateOnly ToDate,
    string TimezoneId,
    IReadOnlyList<TaxRateResponse> Rates,
    decimal TotalBase,
    decimal TotalTax);

/// <summary>
/// One VAT summary row per rate: Base is the taxable amount, Tax the VAT charged on it.
/// </summary>
public sealed record TaxRateResponse(
    decimal Rate,
    decimal Base,
    decimal Tax);
