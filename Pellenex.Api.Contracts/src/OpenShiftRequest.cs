namespace Pellenex.Api.Contracts.Dto;

/// <summary>Yeni vardiya açma isteği.</summary>
public sealed record OpenShiftRequest(string TerminalCode, decimal OpeningCash, string? Note);
