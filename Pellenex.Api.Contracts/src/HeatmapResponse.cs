namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Actividad de ventas por hora del día.
/// </summary>
/// <param name="Hour">Hora del día (0-23).</param>
/// <param name="SalesCount">Ventas registradas en la hora.</param>
/// <param name="Revenue">Ingreso total de la hora.</param>
/// <param name="AverageTicket">Ticket promedio de la hora; cero cuando no hay ventas.</param>
public sealed record HeatmapHourResponse(int Hour, int SalesCount, decimal Revenue, decimal AverageTicket);

/// <summary>
/// Celda del heatmap con conteo e ingreso por día de semana y hora.
/// </summary>
/// <param name="Weekday">Día de la semana con domingo=0.</param>
/// <param name="Hour">Hora del día (0-23).</param>
/// <param name="SalesCount">Ventas registradas en la celda.</param>
/// <param name="Revenue">Ingreso total de la celda.</param>
public sealed record HeatmapCellResponse(int Weekday, int Hour, int SalesCount, decimal Revenue);

/// <summary>
/// Contrato del endpoint GET heatmap con ventas por hora y por día+hora en la zona horaria del negocio.
/// </summary>
/// <param name="FromDate">Inicio del rango aplicado, inclusivo.</param>
/// <param name="ToDate">Fin del rango aplicado, inclusivo.</param>
/// <param name="TimezoneId">Zona horaria usada para extraer día y hora.</param>
/// <param name="Hours">Una entrada por cada hora del día (0-23).</param>
/// <param name="Cells">Una entrada por cada combinación de día y hora.</param>
/// <param name="TotalSalesCount">Ventas totales del rango.</param>
/// <param name="TotalRevenue">Ingreso total del rango.</param>
/// <param name="AverageTicket">Ticket promedio del rango; cero si no hay ventas.</param>
public sealed record HourlyHeatmapResponse(
    DateOnly FromDate,
    DateOnly ToDate,
    string TimezoneId,
    IReadOnlyList<HeatmapHourResponse> Hours,
    IReadOnlyList<HeatmapCellResponse> Cells,
    int TotalSalesCount,
    decimal TotalRevenue,
    decimal AverageTicket);
