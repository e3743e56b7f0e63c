/*
 * Shapes print-job and receipt-template data for API responses and requests. Print jobs are mapped
 * one way from the domain entity, while receipt blocks are converted in both directions, with
 * enums carried as strings.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Services.Printing;
using Microsoft.AspNetCore.Mvc;
using Pellenex.Api.Auth;

namespace Pellenex.Api.Endpoints;

public sealed record PrintJobResponse(
    Guid Id, Guid BranchId, string Kind, Guid SourceId, Guid? CorrelationId,
    string StationCode, Guid? PrinterId, string Status, int CopyNumber, Guid? ReprintOf,
    string? ReprintReason, int AttemptCount, DateTime NextAttemptAtUtc,
    DateTime? SendingStartedAtUtc, DateTime? SentAtUtc, string? LastError,
    DateTime CreatedAtUtc, DateTime? ResolvedAtUtc, string? Resolution,
    Guid? FallbackFromPrinterId = null)
{
    /// <summary>
    /// Copies every entity field positionally, so the argument order must match the record's
    /// parameter order, ending with FallbackFromPrinterId.
    /// </summary>
    public static PrintJobResponse From(Domain.Printing.PrintJob j) => new(
        j.Id, j.BranchId, j.Kind, j.SourceId, j.CorrelationId, j.StationCode, j.PrinterId,
        j.Status, j.CopyNumber, j.ReprintOf, j.ReprintReason, j.AttemptCount, j.NextAttemptAtUtc,
        j.SendingStartedAtUtc, j.SentAtUtc, j.LastError, j.CreatedAtUtc, j.ResolvedAtUtc,
        j.Resolution, j.FallbackFromPrinterId);
}

public sealed record ReceiptTemplateResponse(int WidthChars, List<ReceiptBlockDto> Blocks);

public sealed record ReceiptBlockDto(string Type, bool Visible, string Align, bool Bold,
    bool DoubleHeight, string Value, int Indent = 0)
{
    public static ReceiptBlockDto From(ReceiptBlock b) => new(
        b.Type.ToString(), b.Visible, b.Align.ToString(), b.Bold, b.DoubleHeight, b.Value, b.Indent);

    /// <summary>
    /// Parsing ignores case and never throws here: an unrecognised Type becomes Text, and an
    /// unrecognised Align such as "x" becomes Left.
    /// </summary>
    public ReceiptBlock ToDomain() => new(
        Enum.TryParse<ReceiptBlockType>(Type, true, out var t) ? t : ReceiptBlockType.Text,
        Visible, Enum.TryParse<Application.Abstractions.Printing.PrintAlign>(Align, true, out var a) ? a : Application.Abstractions.Printing.PrintAlign.Left,
        Bold, DoubleHeight, Value, Indent);
}
