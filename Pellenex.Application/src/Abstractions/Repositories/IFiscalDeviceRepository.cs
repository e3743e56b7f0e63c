using Pellenex.Domain.Fiscal;

namespace Pellenex.Application.Abstractions.Repositories;

// T3-4 — Bridge-Agent registration state. One device row per TERMINAL.
public interface IFiscalDeviceRepository
{
    // The terminal's device row, or null when none is registered yet (the panel renders empty —
    // the branch agent may not have run its first startup handshake).
    Task<FiscalDevice?> GetByTerminalAsync(Guid terminalId, CancellationToken ct = default);

    // Upsert the device row keyed by TerminalId (create when absent). StampEditAudit is the
    // caller's job — this writes the row as given.
    Task UpsertAsync(FiscalDevice device, CancellationToken ct = default);

    // AgentPublicKey rotation: optimistic CAS — the write lands only when the current approved key
    // equals `expectedApproved` (first-enrollment CAS is against null). Returns false on a lost race.
    Task<bool> SetPendingAgentKeyAsync(Guid terminalId, string? expectedApproved,
        string pendingKey, CancellationToken ct = default);

    // The out-of-band approval verb: optimistic CAS atomically rotates pending → approved and
    // stamps the approver. Returns false on a lost race.
    Task<bool> ApproveAgentKeyAsync(Guid terminalId, string? expectedApproved,
        string pendingKey, Guid? approvedBy, CancellationToken ct = default);
}
