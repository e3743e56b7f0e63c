namespace Pellenex.Application.Abstractions.Hardware;

/// <summary>Scale module reading (PLU/weigh-in path).</summary>
public sealed record ScaleReading(decimal Weight, string UnitCode, bool IsStable);
