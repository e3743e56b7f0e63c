/*
 * Describes a label printer that prints a list of lines, each optionally aligned, bold,
 * double-height or carrying a barcode; Barcode defaults to null.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Printing;

public interface ILabelPrinter
{
    Task PrintAsync(IReadOnlyList<PrintLine> lines, CancellationToken cancellationToken = default);
}

public sealed record PrintLine(
    string Text,
    PrintAlign Align = PrintAlign.Left,
    bool Bold = false,
    bool DoubleHeight = false,
    PrintBarcode Barcode = null);
