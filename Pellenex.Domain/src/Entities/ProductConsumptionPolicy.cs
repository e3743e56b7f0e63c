namespace Pellenex.Domain.Entities;

/// <summary>Consumption policy names as the API contracts refer to them.</summary>
public enum ProductConsumptionPolicy { Direct }
