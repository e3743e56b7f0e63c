using Pellenex.Domain.Common;

namespace Pellenex.Domain.Printing;

/// <summary>A printer of a branch; FallbackPrinterId names the printer used when this one is unreachable.</summary>
public sealed class Printer : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid? StationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public PrinterRole Role { get; set; }
    public PrinterTransportKind Transport { get; set; }
    public string Target { get; set; } = string.Empty;
    public int? Port { get; set; }
    public int WidthChars { get; set; }
    public bool IsActive { get; set; }
    public Guid? FallbackPrinterId { get; set; }
}

/// <summary>Printer role, stored by name.</summary>
public enum PrinterRole { Kitchen }

/// <summary>How the server reaches a printer, stored by name.</summary>
public enum PrinterTransportKind { Network }

/// <summary>Receipt template kinds, stored by name.</summary>
public enum ReceiptTemplateType { Sale, Kitchen }

/// <summary>A stored receipt template of a branch; BlocksJson holds its blocks.</summary>
public sealed class ReceiptTemplateDefinition : EntityBase
{
    public Guid BranchId { get; set; }
    public string Name { get; set; } = string.Empty;
    public ReceiptTemplateType Type { get; set; }
    public int WidthChars { get; set; }
    public string BlocksJson { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
}

/// <summary>
/// A queued print job; Status is Queued, Sending, Sent, Failed, Uncertain, NoPrinter or Resolved. The original
/// print is copy 1.
/// </summary>
public sealed class PrintJob : EntityBase
{
    public Guid BranchId { get; set; }
    public string? Kind { get; set; }
    public Guid SourceId { get; set; }
    public Guid? CorrelationId { get; set; }
    public string StationCode { get; set; } = string.Empty;
    public Guid? PrinterId { get; set; }
    public Guid? FallbackFromPrinterId { get; set; }
    public string Status { get; set; } = string.Empty;
    public int CopyNumber { get; set; } = 1;
    public Guid? ReprintOf { get; set; }
    public string? ReprintReason { get; set; }
    public byte[] Payload { get; set; } = [];
    public int AttemptCount { get; set; }
    public DateTime NextAttemptAtUtc { get; set; }
    public DateTime? SendingStartedAtUtc { get; set; }
    public DateTime? SentAtUtc { get; set; }
    public string? LastError { get; set; }
    public Guid? ResolvedBy { get; set; }
    public DateTime? ResolvedAtUtc { get; set; }
    public string? Resolution { get; set; }
}

/// <summary>Print job statuses that need an operator, counted over the last Window.</summary>
public static class PrintJobAlerts
{
    public static readonly IReadOnlyList<string> Statuses = ["Uncertain", "Failed", "NoPrinter"];
    public static readonly TimeSpan Window = TimeSpan.FromHours(24);
}
