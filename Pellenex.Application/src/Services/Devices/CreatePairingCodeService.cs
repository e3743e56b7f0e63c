/*
 * Issues a short-lived pairing code that lets a device of an allowed kind join a branch of the
 * current tenant. Input is checked before any transaction starts. Inside one read-committed unit
 * of work the branch is loaded and verified, a code is generated, only its hash is stored, and the
 * plaintext code goes back to the caller once. The committed flag is set only after the insert and
 * commit, so every other exit rolls back.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Security;
using Pellenex.Domain.Identity;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Devices;

public sealed class CreatePairingCodeService
{
    private IUnitOfWork uow;
    private IDevicePairingCodeRepository codes;
    private IBranchRepository branches;
    private ICurrentUser currentUser;
    private IClock clock;
    private ITenantContext tenant;

    public CreatePairingCodeService(
        IUnitOfWork uow,
        IDevicePairingCodeRepository codes,
        IBranchRepository branches,
        ICurrentUser currentUser,
        IClock clock,
        ITenantContext tenant)
    {
        this.uow = uow;
        this.codes = codes;
        this.branches = branches;
        this.currentUser = currentUser;
        this.clock = clock;
        this.tenant = tenant;
    }

    public async Task<Result<PairingCodeCreated>> ExecuteAsync(
        Guid branchId,
        string kind,
        string? deviceName,
        CancellationToken ct = default)
    {
        // Kind must match one of the two literals exactly, case included, so "tablet" is rejected.
        if (kind is not ("WaiterHandheld" or "Tablet"))
        {
            return Result.Failure<PairingCodeCreated>(Error.Validation("Cihaz türü geçersiz."));
        }
        // A null name passes. The limit applies to the untrimmed text, so 198 characters plus
        // three surrounding spaces (201) still fails.
        if (deviceName?.Length > 200)
        {
            return Result.Failure<PairingCodeCreated>(Error.Validation("Cihaz adı 200 karakteri geçemez."));
        }

        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        var committed = false;
        try
        {
            var branch = await branches.GetByIdAsync(branchId, ct).ConfigureAwait(false);
            // A branch that is inactive or belongs to another tenant gets the same NotFound as a
            // missing one. The early return leaves committed false, so the finally block rolls
            // back.
            if (branch is null || !branch.IsActive || branch.TenantId != tenant.TenantId)
            {
                return Result.Failure<PairingCodeCreated>(Error.NotFound("Şube"));
            }

            var now = clock.UtcNow;
            var code = DeviceCrypto.CreatePairingCode();
            // Only the hash of the code is persisted. The name is trimmed, and a blank name
            // becomes null. The code expires ten minutes after creation: created at 12:00 UTC, it
            // is valid until 12:10.
            var row = new DevicePairingCode
            {
                Id = Guid.NewGuid(),
                BranchId = branchId,
                Kind = kind,
                DeviceName = string.IsNullOrWhiteSpace(deviceName) ? null : deviceName.Trim(),
                CodeHash = DeviceCrypto.Hash(code),
                ExpiresAtUtc = now.AddMinutes(10),
                CreatedBy = currentUser.UserId,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            };

            await codes.InsertAsync(row, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
            committed = true;

            return Result.Success(new PairingCodeCreated(
                code,
                branch.Id,
                branch.Name,
                kind,
                row.ExpiresAtUtc));
        }
        finally
        {
            if (!committed)
            {
                // Runs for the NotFound return and for any exception. CancellationToken.None lets
                // the rollback proceed even when ct is already cancelled.
                await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
    }
}
