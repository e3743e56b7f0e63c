/*
 * Describes a receipt printer that takes one ReceiptDocument: a header, aligned and optionally
 * bold lines, a footer, and a paper cut unless CutPaper is false.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Hardware;

public partial interface IReceiptPrinter
{
    Task PrintAsync(ReceiptDocument document, CancellationToken cancellationToken = default);
}

public sealed record ReceiptDocument(
    string Header,
    IReadOnlyList<ReceiptLine> Lines,
    string Footer,
    bool CutPaper = true);

public sealed record ReceiptLine(string Text, ReceiptAlign Align = ReceiptAlign.Left, bool Bold = false);
