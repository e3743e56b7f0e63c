/*
 * Issues a short-lived, single-use approval token that lets a second user authorise a capability
 * for the signed-in requester. ExecuteAsync first checks its arguments without touching the
 * database. Inside one transaction it then verifies the optional sale and the approver's PIN, role
 * capability and branch access against the POS session's branch. On success only a salted SHA-256
 * hash of a random token is stored, and the plain token is returned with its expiry. Failed checks
 * roll back through FailAsync and come back as Result failures, while unexpected exceptions roll
 * back and are rethrown.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Security;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// ApprovalToken is the only plain copy of the token; the stored approval keeps just its hash.
/// </summary>
public sealed record ActionApprovalResult(Guid ApprovalId, string ApprovalToken, DateTime ExpiresAtUtc);

/// <summary>Yetki gerektiren adisyon işlemleri için kısa ömürlü,
/// tek-kullanımlık onay belgesi üretir. Token hash'lenir; istekte bulunan kullanıcı
/// onaylayan olamaz; capability ve PIN onaylayanın kendi kimlik bilgileriyle doğrulanır.
/// </summary>
public sealed class CreateActionApprovalService
{
    // Onayı belirli bir adisyona bağlı alınması gereken yetkinlikler.
    private static readonly HashSet<string> SaleBoundCapabilities = new(StringComparer.Ordinal)
    {
        "sale.void", "sale.void_item", "sale.comp", "sale.discount",
        "discount.unlimited", "sale.service_charge_waive"
    };

    private readonly IUnitOfWork uow;
    private readonly IUserRepository users;
    private readonly IBranchRepository branches;
    private readonly IActionApprovalRepository approvals;
    private readonly IPasswordHasher hasher;
    private readonly ICurrentUser currentUser;
    private readonly IPosSession session;
    private readonly IClock clock;
    private readonly ISaleRepository sales;

    public CreateActionApprovalService(
        IUnitOfWork uow, IUserRepository users, IBranchRepository branches,
        IActionApprovalRepository approvals, IPasswordHasher hasher, ICurrentUser currentUser,
        IPosSession session, IClock clock, ISaleRepository sales)
    {
        this.uow = uow; this.users = users; this.branches = branches; this.approvals = approvals;
        this.hasher = hasher; this.currentUser = currentUser; this.session = session;
        this.clock = clock; this.sales = sales;
    }

    public async Task<Result<ActionApprovalResult>> ExecuteAsync(
        Guid approverUserId, string pin, string capability, Guid? saleId, CancellationToken ct = default)
    {
        // A null capability becomes empty and fails the next check. Membership in Capabilities.All
        // is ordinal, so the case must match exactly.
        capability = capability?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(capability) || !Capabilities.All.Contains(capability, StringComparer.Ordinal))
            return Result.Failure<ActionApprovalResult>(Error.Validation("Geçerli bir yetkinlik seçilmelidir."));
        if (currentUser.UserId is not { } requester)
            return Result.Failure<ActionApprovalResult>(Error.Unauthorized("Kimliği doğrulanmış kullanıcı gerekir."));
        if (approverUserId == requester)
            return Result.Failure<ActionApprovalResult>(Error.Forbidden("Onaylayan kullanıcı işlemi yapan kullanıcı olamaz."));
        if (string.IsNullOrWhiteSpace(pin))
            return Result.Failure<ActionApprovalResult>(Error.Validation("PIN boş olamaz"));
        // These capabilities require a saleId so that their approval is tied to one sale; the
        // others may be issued with or without one.
        if (saleId is null && SaleBoundCapabilities.Contains(capability))
            return Result.Failure<ActionApprovalResult>(Error.Validation("Bu işlem için onay bir adisyona bağlı alınmalıdır (saleId zorunlu)."));

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            if (saleId is { } id)
            {
                var sale = await sales.GetByIdAsync(id, ct).ConfigureAwait(false);
                // A soft-deleted sale is reported as not found. A sale belonging to a branch other
                // than the session's is refused.
                if (sale is null || sale.IsDeleted) return await FailAsync(Error.NotFound("Adisyon"), ct).ConfigureAwait(false);
                if (sale.BranchId != session.BranchId) return await FailAsync(Error.Forbidden("Adisyon bu şubeye ait değil."), ct).ConfigureAwait(false);
            }
            var approver = await users.GetByIdAsync(approverUserId, ct).ConfigureAwait(false);
            // An unknown, inactive or PIN-less user gets the same "PIN hatalı" message as a wrong
            // PIN, so the response does not reveal which check failed.
            if (approver is null || !approver.IsActive || approver.PinHash is null || !hasher.Verify(pin, approver.PinHash))
                return await FailAsync(Error.Validation("PIN hatalı"), ct).ConfigureAwait(false);
            if (!Capabilities.Has(approver.Role, capability))
                return await FailAsync(Error.Forbidden("Onaylayan kullanıcının bu yetkisi yok."), ct).ConfigureAwait(false);
            // The session's branch must appear in the active branch list and must itself be
            // flagged active.
            var branch = (await branches.ListActiveAsync(ct).ConfigureAwait(false))
                .FirstOrDefault(x => x.Id == session.BranchId && x.IsActive);
            if (branch is null) return await FailAsync(Error.Forbidden("Onaylayan kullanıcı aktif şubede değil."), ct).ConfigureAwait(false);
            var branchIds = await users.ListBranchIdsAsync(approverUserId, ct).ConfigureAwait(false);
            // An empty branch list places no branch limit on the approver; otherwise the list must
            // include the session's branch.
            if (branchIds.Count > 0 && !branchIds.Contains(session.BranchId))
                return await FailAsync(Error.Forbidden("Onaylayan kullanıcı bu şubede yetkili değil."), ct).ConfigureAwait(false);

            // After Encode, the 32 random bytes give a 43-character token and the 16-byte salt
            // gives a 22-character string.
            var random = RandomNumberGenerator.GetBytes(32);
            var salt = RandomNumberGenerator.GetBytes(16);
            var token = Encode(random);
            var salted = Encode(salt);
            // The stored form is salt.hash, where hash is SHA-256 over "salt.token". Base64url
            // output contains no dots, so splitting at the first dot recovers the salt, and the
            // hash can be recomputed from a presented token.
            var tokenHash = salted + "." + Encode(SHA256.HashData(Encoding.UTF8.GetBytes(salted + "." + token)));
            // The approval stays valid for 120 seconds, measured from the injected clock.
            var expires = clock.UtcNow.AddSeconds(120);
            // The requester is recorded as creator and updater, and the approver is kept
            // separately in ApproverUserId.
            var approval = new ActionApproval
            {
                Capability = capability, SaleId = saleId, ApproverUserId = approverUserId,
                RequestedBy = requester, TokenHash = tokenHash, ExpiresAtUtc = expires,
                CreatedBy = requester, UpdatedBy = requester
            };
            await approvals.InsertAsync(approval, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(new ActionApprovalResult(approval.Id, token, expires));
        }
        catch
        {
            // The rollback ignores the caller's token so cleanup still runs after cancellation;
            // the exception then propagates unchanged.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    private async Task<Result<ActionApprovalResult>> FailAsync(Error error, CancellationToken ct)
    {
        // Every early return inside the transaction goes through here, so a failed check never
        // leaves the transaction open.
        await uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<ActionApprovalResult>(error);
    }

    /// <summary>
    /// Produces unpadded base64url: '=' is trimmed and '+' and '/' are swapped for '-' and '_', so
    /// the token can travel in URLs and headers.
    /// </summary>
    private static string Encode(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
