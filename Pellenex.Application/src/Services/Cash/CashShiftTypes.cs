/*
 * Holds the data shapes and one service used around closing a cash shift. These are a warnings
 * summary built from a branch close check, a cash-movement view record, a service that binds a
 * device identifier to a terminal, and a wrapper for a close attempt. ShiftCloseWarningsDto.From
 * turns check data into counts; HasWarnings decides whether a close needs confirmation, and
 * ToLogSummary and ToNote render the warnings for logs and for the session note.
 * ClaimTerminalService opens a unit of work per call, rolls it back for listing and for every
 * rejection, and commits only after reassigning the device.
 */
using System.Globalization;
using System.Linq;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Cash;

/// <summary>Kapanış uyarı özeti.</summary>
public sealed record ShiftCloseWarningsDto(
    int OpenTableSaleCount,
    IReadOnlyList<string> OpenTableNames,
    int PartiallyPaidOpenSaleCount,
    decimal PartiallyPaidAmount,
    int FailedPrintJobCount,
    int UncertainPrintJobCount)
{
    /// <summary>
    /// Only the four counts decide; PartiallyPaidAmount and OpenTableNames never make HasWarnings
    /// true on their own.
    /// </summary>
    public bool HasWarnings => OpenTableSaleCount > 0
        || PartiallyPaidOpenSaleCount > 0
        || FailedPrintJobCount > 0
        || UncertainPrintJobCount > 0;

    /// <summary>
    /// All counts are zero and the name list is empty, so HasWarnings is false; callers use this as
    /// the starting value before any check has run.
    /// </summary>
    public static ShiftCloseWarningsDto None { get; } = new(0, Array.Empty<string>(), 0, 0m, 0, 0);

    /// <summary>Denetim/olay günlüğü için özet (adlar hariç).</summary>
    public string ToLogSummary() =>
        $"açık masa={OpenTableSaleCount}, kısmi ödenmiş açık adisyon={PartiallyPaidOpenSaleCount}, " +
        $"başarısız basım={FailedPrintJobCount}, belirsiz basım={UncertainPrintJobCount}";

    /// <summary>Kapanış notuna eklenecek Türkçe denetim metni.</summary>
    public string ToNote()
    {
        // One segment is added per non-zero count, and segments are joined with "; ". If every
        // count is zero, the result is the bracketed prefix with nothing after the colon.
        var parts = new List<string>();
        if (OpenTableSaleCount > 0)
        {
            // At most 10 names are shown. For 12 open tables with 12 names, the first 10 are
            // listed and then ", …". An empty name list gives only the count.
            parts.Add(OpenTableNames.Count > 0
                ? $"{OpenTableSaleCount} açık masa ({string.Join(", ", OpenTableNames.Take(10))}{(OpenTableNames.Count > 10 ? ", …" : "")})"
                : $"{OpenTableSaleCount} açık masa");
        }

        if (PartiallyPaidOpenSaleCount > 0)
        {
            // The invariant culture with "0.00" makes 12.5 print as "12.50" with a dot, whatever
            // the current culture is.
            parts.Add($"{PartiallyPaidOpenSaleCount} kısmi ödenmiş açık adisyon " +
                      $"({PartiallyPaidAmount.ToString("0.00", CultureInfo.InvariantCulture)} TL tahsil edildi)");
        }

        if (FailedPrintJobCount > 0)
        {
            parts.Add($"{FailedPrintJobCount} başarısız basım");
        }

        if (UncertainPrintJobCount > 0)
        {
            parts.Add($"{UncertainPrintJobCount} sonucu belirsiz basım");
        }

        return "[Kapanış uyarıları onaylandı: " + string.Join("; ", parts) + "]";
    }

    /// <summary>
    /// OpenTableSaleCount is taken from the number of names, so the count and the name list always
    /// agree.
    /// </summary>
    public static ShiftCloseWarningsDto From(ShiftCloseCheckData d) => new(
        d.OpenTableNames.Count,
        d.OpenTableNames,
        d.PartiallyPaidOpenSaleCount,
        d.PartiallyPaidAmount,
        d.FailedPrintJobCount,
        d.UncertainPrintJobCount);
}

// ---------------------------------------------------------------------------
// Nakit hareketi (çekmece para girişi/çıkışı)
// ---------------------------------------------------------------------------

public sealed record CashMovementDto(
    Guid Id,
    string Direction,
    string Category,
    decimal Amount,
    string Reason,
    DateTime OccurredAtUtc,
    string CreatedByName);

// ---------------------------------------------------------------------------
// Kasa devralma
// ---------------------------------------------------------------------------

public sealed record ClaimTerminalResult(Guid TerminalId, string Name);

/// <summary>
/// Binds the calling device's identifier to a chosen active terminal of a branch, freeing any other
/// terminal that the same device held.
/// </summary>
public sealed class ClaimTerminalService
{
    private readonly IUnitOfWork _uow;
    private readonly ITerminalRepository _terminals;
    private readonly ICurrentUser _currentUser;
    private readonly ILogger<ClaimTerminalService> _logger;

    public ClaimTerminalService(
        IUnitOfWork uow,
        ITerminalRepository terminals,
        ICurrentUser currentUser,
        ILogger<ClaimTerminalService> logger)
    {
        _uow = uow;
        _terminals = terminals;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<Result<IReadOnlyList<ClaimableTerminalInfo>>> ListClaimableAsync(
        Guid branchId, string deviceId, CancellationToken ct = default)
    {
        // A null identifier becomes empty and fails the check. The accepted length is 8 to 64
        // characters after trimming.
        var id = deviceId?.Trim() ?? "";
        if (id.Length < 8 || id.Length > 64)
        {
            return Result.Failure<IReadOnlyList<ClaimableTerminalInfo>>(Error.Validation("Cihaz kimliği geçersiz."));
        }

        // The unit of work is opened only to read and is rolled back in the finally block on every
        // path, so nothing is written.
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var list = await _terminals.ListClaimableAsync(branchId, id, ct).ConfigureAwait(false);
            return Result.Success(list);
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task<Result<ClaimTerminalResult>> ClaimAsync(
        Guid terminalId, Guid branchId, string deviceId, string deviceName, CancellationToken ct = default)
    {
        var id = deviceId?.Trim() ?? "";
        if (id.Length < 8 || id.Length > 64)
        {
            return Result.Failure<ClaimTerminalResult>(Error.Validation("Cihaz kimliği geçersiz."));
        }

        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var target = await _terminals.GetByIdAsync(terminalId, ct).ConfigureAwait(false);
            // A terminal that belongs to another branch is reported as not found, exactly like a
            // missing one.
            if (target is null || target.BranchId != branchId)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ClaimTerminalResult>(Error.NotFound("Kasa"));
            }

            if (!target.IsActive)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ClaimTerminalResult>(Error.Unprocessable("Kasa pasif, devralınamaz."));
            }

            // The device the target held before is kept only for the log line below.
            var previousTargetDevice = target.MachineId;

            // Bu cihaz başka bir kasaya bağlıysa, o kasa serbest kalır; hiç vardiya
            // görmemişse silinir.
            Terminal current = await _terminals.GetByMachineIdAsync(id, ct).ConfigureAwait(false);
            string leftCode = null;
            // This step is skipped when the device already holds the target, so re-claiming the
            // same terminal only rewrites MachineId. Otherwise the old terminal is released, and
            // it is soft-deleted when it has no cash sessions.
            if (current is not null && current.Id != target.Id)
            {
                leftCode = current.Code;
                current.MachineId = null;
                await _terminals.UpdateAsync(current, ct).ConfigureAwait(false);
                if (!await _terminals.HasCashSessionsAsync(current.Id, ct).ConfigureAwait(false))
                {
                    await _terminals.SoftDeleteAsync(current.Id, ct).ConfigureAwait(false);
                }
            }

            // The target's MachineId is overwritten even if another device held it, so that device
            // loses the terminal without being asked.
            target.MachineId = id;
            await _terminals.UpdateAsync(target, ct).ConfigureAwait(false);
            // The commit comes before the log, so the log line describes a stored change.
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Kasa devralındı: {Name} ({Code}), yeni cihaz {Device} ({DeviceId}), hedefin önceki cihazı {PrevDevice}, bırakılan kasa {Left}, kullanıcı {User}.",
                target.Name, target.Code, deviceName, id, previousTargetDevice, leftCode, _currentUser.UserId);

            return Result.Success(new ClaimTerminalResult(target.Id, target.Name));
        }
        catch
        {
            // Any exception rolls the work back and is rethrown to the caller rather than turned
            // into a failed Result.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }
}

// ---------------------------------------------------------------------------
// Vardiya kapatma denemesi
// ---------------------------------------------------------------------------

/// <summary>Vardiya kapatma denemesi sonucu. Uyarı onayı gerekirse
/// Result.Error.Code == "shift_close_confirmation_required" olur.</summary>
public sealed record CloseShiftAttempt(
    Result<ShiftSummaryDto> Result,
    ShiftCloseWarningsDto Warnings)
{
    /// <summary>
    /// The literal must match CloseShiftService.ConfirmationRequiredCode; if one changes without
    /// the other, this property is always false.
    /// </summary>
    public bool ConfirmationRequired =>
        Result.IsFailure && Result.Error.Code == "shift_close_confirmation_required";
}
