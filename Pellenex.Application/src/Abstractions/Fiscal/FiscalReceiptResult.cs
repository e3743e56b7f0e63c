namespace Pellenex.Application.Abstractions.Fiscal;

/// <summary>Outcome of printing a fiscal receipt on the fiscal device.</summary>
public sealed record FiscalReceiptResult(bool Success, string? FiscalReceiptNo, string? ZNo, string? Message);
