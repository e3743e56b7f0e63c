/*
 * Exception for printer transport failures that records whether output may already have reached
 * the device when the failure happened.
 */
using System;

namespace Pellenex.Application.Abstractions.Printing;

public sealed class PrinterTransportException : Exception
{
    /// <summary>
    /// When true, some bytes may have been sent before the failure, so resending could repeat part
    /// of the output.
    /// </summary>
    public bool BytesMayHaveBeenWritten { get; }

    public PrinterTransportException(string message, bool bytesMayHaveBeenWritten = false)
        : base(message) => BytesMayHaveBeenWritten = bytesMayHaveBeenWritten;

    /// <summary>
    /// Keeps the underlying error as the inner exception; the flag defaults to false here too.
    /// </summary>
    public PrinterTransportException(string message, Exception inner, bool bytesMayHaveBeenWritten = false)
        : base(message, inner) => BytesMayHaveBeenWritten = bytesMayHaveBeenWritten;
}
