/*
 * Plain records for fiscal endpoint input and output: device status, agent key approval, mode and
 * section changes, manual resolution, and a coverage summary with resolved and unresolved counts.
 */
using Pellenex.Application.Fiscal;
using Pellenex.Fiscal.Contracts;

namespace Pellenex.Api.Endpoints;

public sealed record FiscalDeviceStatusResponse(
    Guid TerminalId,
    string FiscalMode,
    FiscalDeviceInfo Device,
    FiscalAgentKeyStatus? AgentKey = null);

public sealed record FiscalApproveAgentKeyRequest(string Fingerprint);

public sealed record FiscalModeRequest(string Mode);

public sealed record FiscalProductSectionRequest(int? SectionNo);

/// <summary>
/// Only Outcome is required; the receipt number, Z number and payments default to null when
/// omitted.
/// </summary>
public sealed record FiscalResolveRequest(
    string Outcome,
    string? ReceiptNo = null,
    string? ZNo = null,
    IReadOnlyList<Pellenex.Api.Contracts.Dto.PaymentRequest>? Payments = null);

public sealed record FiscalCoverageResponse(
    bool DeviceKnown,
    DateTime? SyncedAtUtc,
    int ResolvedCount,
    int UnresolvedCount,
    IReadOnlyList<FiscalCoverageIssueResponse> Issues);

public sealed record FiscalCoverageIssueResponse(
    int TaxRateBp,
    bool IsFixedPrice,
    string Kind,
    int ProductCount,
    IReadOnlyList<string> SampleProductNames);
