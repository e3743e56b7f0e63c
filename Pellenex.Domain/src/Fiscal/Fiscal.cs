using Pellenex.Domain.Common;

namespace Pellenex.Domain.Fiscal;

/// <summary>Fiscal transaction status, stored as its member name ('Pending' and 'NeedsAttention' are the open ones).</summary>
public enum FiscalTransactionStatus
{
    Pending,
    Completed,
    NeedsAttention,
    Error,
    Failed,
    Rejected,
    Cancelled,
}

/// <summary>Fiscal (ÖKC/TSM) transaction of a sale; Kind is "Sale", "SaleClose", "SaleCloseManual" or "SalePartial", amounts in kuruş. The repository sets TenantId and the timestamps on insert.</summary>
public sealed class FiscalTransaction : EntityBase
{
    public Guid TerminalId { get; set; }
    public Guid BranchId { get; set; }
    public Guid CashierId { get; set; }
    public string Kind { get; set; } = string.Empty;
    public FiscalTransactionStatus Status { get; set; }
    public Guid BasketId { get; set; }
    public string? DeviceSerialNo { get; set; }
    public long TotalKurus { get; set; }
    public Guid? TargetSaleId { get; set; }
    public string Request { get; set; } = string.Empty;
    public string Basket { get; set; } = string.Empty;
    public string? Result { get; set; }
    public Guid? SaleId { get; set; }
    public string? Error { get; set; }
    public int Attempts { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public Guid? ManualResultBy { get; set; }
    public string? Channel { get; set; }
    public string? ResultSource { get; set; }
    public string? TsmOrderId { get; set; }
    public int? TsmOrderNo { get; set; }
    public string? TsmOrderName { get; set; }
    public string? TsmStatus { get; set; }
    public int? TsmAttempts { get; set; }
    public int? TsmPollErrors { get; set; }
    public bool IsTsm => Channel == "Tsm";
}

/// <summary>Fiscal device info synced from a terminal (Sections is JSON, agent signing keys).</summary>
public sealed class FiscalDevice : EntityBase
{
    public Guid TerminalId { get; set; }
    public string? Vendor { get; set; }
    public string Model { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public string FirmwareVersion { get; set; } = string.Empty;
    public string Sections { get; set; } = string.Empty;
    public DateTime SyncedAtUtc { get; set; }
    public string? AgentPublicKey { get; set; }
    public string? AgentPublicKeyPending { get; set; }
}

/// <summary>Terminal.FiscalMode values: Off, Agent or Tsm; any mode but Off is fiscal.</summary>
public static class TerminalFiscalModes
{
    public const string Off = "Off";

    public static bool IsKnown(string mode) => mode is Off or "Agent" or "Tsm";

    public static bool IsFiscal(string? mode) => mode is not null && mode != Off;
}
