/*
 * Reads and renames a terminal, each operation limited to one branch. GetAsync and RenameAsync
 * each open a read-committed unit of work, and a terminal that is missing or belongs to another
 * branch gives NotFound in both, so a terminal from another branch looks the same as an absent
 * one. RenameAsync trims and length-checks the name before the transaction opens, rejects a name
 * already used by another terminal in the same branch, then updates and commits.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Common;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Cash;

/// <summary>Kasa adı okuma/güncelleme sonucu (Id + adı).</summary>
public sealed record TerminalNameResult(Guid TerminalId, string Name);

/// <summary>
/// Admin "kasa adı" ekranının arkaplan süreci. GET adı okur; POST adı yazar. Kasa yalnızca
/// kendi şubesinde bulunur; aynı şubede aynı ad ikinci kez verilemez.
/// </summary>
public sealed class RenameTerminalService
{
    /// <summary>
    /// Applies to the trimmed name, so surrounding spaces never count toward the 60.
    /// </summary>
    public const int MaxName = 60;

    private IUnitOfWork _uow;
    private ITerminalRepository _terminals;

    public RenameTerminalService(IUnitOfWork uow, ITerminalRepository terminals)
    {
        _uow = uow;
        _terminals = terminals;
    }

    /// <summary>
    /// Only reads, so the finally block always rolls back whether the lookup succeeds or throws.
    /// </summary>
    public async Task<Result<TerminalNameResult>> GetAsync(Guid terminalId, Guid branchId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var t = await _terminals.GetByIdAsync(terminalId, ct).ConfigureAwait(false);
            return t is null || t.BranchId != branchId
                ? Result.Failure<TerminalNameResult>(Error.NotFound("Kasa"))
                : Result.Success(new TerminalNameResult(t.Id, t.Name));
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task<Result<TerminalNameResult>> RenameAsync(
        Guid terminalId, Guid branchId, string name, CancellationToken ct = default)
    {
        // A null name is treated like an empty one and fails the check below.
        var n = name?.Trim() ?? "";
        if (n.Length == 0)
            return Result.Failure<TerminalNameResult>(Error.Unprocessable("Kasa adı boş olamaz."));
        if (n.Length > MaxName)
            return Result.Failure<TerminalNameResult>(Error.Unprocessable($"Kasa adı en fazla {MaxName} karakter olabilir."));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var target = await _terminals.GetByIdAsync(terminalId, ct).ConfigureAwait(false);
            if (target is null || target.BranchId != branchId)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<TerminalNameResult>(Error.NotFound("Kasa"));
            }

            // Aynı şubede aynı ad (büyük/küçük harf yok sayarak, kendisi hariç) varsa reddet —
            // listede "Kasa 1 / Kasa 1" görünmesin diye. Şube kuralı; farklı şubeler ayrı listede.
            var all = await _terminals.ListAsync(ct).ConfigureAwait(false);
            // Scans the whole list from ListAsync in memory and skips the target itself, so
            // renaming a terminal to its own name in different case passes; the case-insensitive
            // match follows the current thread culture.
            bool dup = all.Any(t => t.Id != target.Id
                && t.BranchId == branchId
                && string.Equals(t.Name, n, StringComparison.CurrentCultureIgnoreCase));
            if (dup)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<TerminalNameResult>(Error.Conflict($"Bu şubede \"{n}\" adlı bir kasa zaten var. Farklı bir ad girin."));
            }

            target.Name = n;
            await _terminals.UpdateAsync(target, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(new TerminalNameResult(target.Id, target.Name));
        }
        catch
        {
            // Rolls back and rethrows, so unexpected errors reach the caller instead of becoming a
            // Result.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }
}
