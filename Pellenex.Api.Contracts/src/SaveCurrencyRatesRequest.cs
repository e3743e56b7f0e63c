using System.Collections.Generic;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>Kur kaydetme isteği gövdesi — tüm sembollerin kurları.</summary>
public sealed record SaveCurrencyRatesRequest(IReadOnlyList<CurrencyRateItemRequest> Rates);
