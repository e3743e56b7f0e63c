using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Common;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Cash;

/// <summary>
/// Maps a POS device identity — settings.extraData.deviceId, a name-independent
/// installation fingerprint — to a Terminal.
///
///   • Known device id             → that terminal.
///   • Unknown id, and the branch's legacy "Kasa 1" (DEV-POS-01) can still be claimed
///                                 → claim it by writing the device id.
///   • Anything else               → a fresh terminal ("Kasa 2", "Kasa 3", …) bound to the id.
///
/// Returns null on any failure or an invalid device id — no terminal is tracked for that
/// sighting.
/// </summary>
public sealed class ResolvePosTerminalService
{
    private readonly IUnitOfWork _uow;
    private readonly ITerminalRepository _terminals;
    private readonly ILogger<ResolvePosTerminalService> _logger;

    /// <summary>The legacy "Kasa 1" terminal's code.</summary>
    public const string LegacyTerminalCode = "DEV-POS-01";

    public ResolvePosTerminalService(IUnitOfWork uow, ITerminalRepository terminals, ILogger<ResolvePosTerminalService> logger)
    {
        _uow = uow;
        _terminals = terminals;
        _logger = logger;
    }

    /// <param name="deviceId">settings.extraData.deviceId; empty, absent or of a length outside
    /// 8..64 (after trimming) resolves to null.</param>
    /// <param name="deviceName">Human description (hostname) — used only in log messages.</param>
    public async Task<Guid?> ExecuteAsync(
        string? deviceId,
        string? deviceName,
        Guid branchId,
        CancellationToken ct = default)
    {
        string id = deviceId?.Trim() ?? "";
        // The trimmed id is what gets looked up and stored. Out-of-range ids return before any
        // transaction is opened.
        if (id.Length is < 8 or > 64)
            return null;

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // This lookup is not filtered by branch, so a known device gets its terminal back even
            // when a different branchId is passed.
            var existingByGuid = await _terminals.GetByMachineIdAsync(id, ct).ConfigureAwait(false);
            if (existingByGuid is not null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false); // read-only — nothing changed
                return existingByGuid.Id;
            }

            // No terminal with this id yet — before minting a brand-new terminal, prefer adopting
            // the branch's legacy POS terminal (DEV-POS-01). TryClaimLegacyAsync decides whether
            // it can still be claimed, so only one device ever adopts it.
            var legacy = await _terminals.GetByCodeAsync(LegacyTerminalCode, ct).ConfigureAwait(false);
            // The legacy terminal is found by code alone. The branch check short-circuits, so the
            // claim is attempted only when it belongs to this branch.
            bool claimedLegacy = legacy is not null
                && legacy.BranchId == branchId
                && await _terminals.TryClaimLegacyAsync(legacy.Id, id, "Kasa 1", ct).ConfigureAwait(false);
            if (claimedLegacy)
            {
                // Claiming writes the device id onto the legacy row, so it must commit.
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                _logger.LogInformation("Eski kasa {Code} cihaza bağlandı ({Device}).", LegacyTerminalCode, deviceName);
                return legacy!.Id;
            }

            // The name number is the branch's terminal count plus one. For example, a branch with
            // 2 terminals gets "Kasa 3".
            int next = await _terminals.CountByBranchAsync(branchId, ct).ConfigureAwait(false) + 1;
            // Code example: device id "ab12-cd34-ef56" yields code "KASA-AB12CD34".
            var terminal = new Terminal
            {
                BranchId = branchId,
                // Auto-registered terminals get a code derived from the first 8 characters of the
                // device id (dashes removed), so the code is never blank.
                Code = "KASA-" + id.Replace("-", "")[..8].ToUpperInvariant(),
                Name = $"Kasa {next}",
                MachineId = id,
                IsActive = true
            };
            await _terminals.InsertAsync(terminal, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Yeni kasa açıldı: {Name} ({Code}), cihaz {Device}.",
                terminal.Name, terminal.Code, deviceName);
            return terminal.Id;
        }
        catch (Exception ex)
        {
            // Any failure rolls back and yields null, so no terminal is tracked for this sighting.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Kasa eşlemesi başarısız (cihaz {Device}).", deviceName);
            return null;
        }
    }
}
