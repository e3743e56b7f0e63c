/*
 * Immutable value pairing the data to encode with the kind of barcode to print.
 */
using System.Collections.Immutable;

namespace Pellenex.Application.Abstractions.Printing;

public sealed record PrintBarcode(string Data, BarcodeKind Kind);
