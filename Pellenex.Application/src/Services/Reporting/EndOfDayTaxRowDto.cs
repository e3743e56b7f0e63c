namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Linha fiscal agregada do fechamento de um dia comercial: taxa, base e imposto.
/// </summary>
public sealed record EndOfDayTaxRowDto(decimal Rate, decimal Base, decimal Tax);
