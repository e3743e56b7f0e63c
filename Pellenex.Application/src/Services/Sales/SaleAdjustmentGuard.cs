/*
 * Resolves and authorizes sale adjustments. ResolveReasonAsync trims the reason code, or turns a
 * legacy free-text reason into code OTHER, and checks it against the active reasons of the given
 * kind, producing an AdjustmentReasonDecision. AuthorizeAsync takes that decision and either
 * consumes a one-time approval token tied to the sale and actor, or lets the actor proceed when
 * their role holds the capability and the reason needs no approval. Two helpers map a kitchen
 * ticket item's status to a stage name and report whether preparation has begun.
 */
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Sales;
using Pellenex.Domain.Identity;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Sales;

internal static class SaleAdjustmentGuard
{
    public static async Task<Result<AdjustmentReasonDecision>> ResolveReasonAsync(
        IAdjustmentReasonRepository reasons, string kind, string? reasonCode, string? reasonText, string? legacyReason, CancellationToken ct)
    {
        var code = reasonCode?.Trim();
        var text = reasonText?.Trim();
        // With no repository and neither a code nor a legacy reason, this returns a default OTHER
        // decision that needs no approval, instead of the missing-reason failure below.
        if (reasons == null && string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(legacyReason))
            return Result.Success(new AdjustmentReasonDecision(null, "OTHER", "Diğer", null, false));
        // The legacy reason is used only when no code is given, e.g. legacy " spilled " yields
        // code OTHER with text "spilled".
        if (string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(legacyReason))
        {
            code = "OTHER";
            text = legacyReason.Trim();
        }
        if (string.IsNullOrWhiteSpace(code))
            return Result.Failure<AdjustmentReasonDecision>(Error.Validation("İptal/ikram nedeni zorunludur."));
        if (text?.Length > 200)
            return Result.Failure<AdjustmentReasonDecision>(Error.Validation("Gerekçe 200 karakteri geçemez."));
        if (string.Equals(code, "OTHER", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(text))
            return Result.Failure<AdjustmentReasonDecision>(Error.Validation("Diğer nedeni için açıklama zorunludur."));
        // Without a repository the code is accepted unchecked and uppercased, and its name falls
        // back to the text, or to the code when there is no text.
        if (reasons == null)
            return Result.Success(new AdjustmentReasonDecision(null, code.ToUpperInvariant(), text ?? code, text, false));
        var reason = await reasons.FindActiveAsync(kind, code.ToUpperInvariant(), ct).ConfigureAwait(false);
        if (reason == null)
            return Result.Failure<AdjustmentReasonDecision>(Error.Validation("İptal/ikram nedeni geçersiz."));
        // Code, name and approval flag come from the stored reason, not from the caller's input.
        return Result.Success(new AdjustmentReasonDecision(reason, reason.Code, reason.Name, text, reason.RequiresApproval));
    }

    public static async Task<Result<AdjustmentApprovalDecision>> AuthorizeAsync(
        string capability, string? approvalToken, Guid? actorId, UserRole? actorRole,
        AdjustmentReasonDecision reason, Guid? saleId, IActionApprovalRepository? approvals, IUserRepository? users, CancellationToken ct, DateTime? nowUtc = null)
    {
        var hasActorCapability = actorRole.HasValue && Pellenex.Application.Security.Capabilities.Has(actorRole.Value, capability);
        var token = approvalToken?.Trim();
        // With neither an approvals repository nor a role, authorization passes with an empty
        // decision.
        if (approvals == null && !actorRole.HasValue)
            return Result.Success(new AdjustmentApprovalDecision(null, null, null));
        // The token is used only when the repository, token and actor id are all present;
        // otherwise it is ignored and the capability check below decides.
        if (approvals != null && !string.IsNullOrWhiteSpace(token) && actorId.HasValue)
        {
            if (!saleId.HasValue)
                return Result.Failure<AdjustmentApprovalDecision>(Error.Forbidden("Onay bu adisyon için alınmamış."));
            var approval = await approvals.ConsumeAsync(token, capability, saleId, actorId.Value, nowUtc ?? DateTime.UtcNow, ct).ConfigureAwait(false);
            // A null result from ConsumeAsync is treated as a failed approval.
            if (approval == null)
                return Result.Failure<AdjustmentApprovalDecision>(Error.Forbidden("Onay geçersiz, bu adisyon için alınmamış, süresi dolmuş veya daha önce kullanılmış."));
            // The approver role stays null when there is no user repository or the user is not
            // found.
            var approver = users == null ? null : await users.GetByIdAsync(approval.ApproverUserId, ct).ConfigureAwait(false);
            return Result.Success(new AdjustmentApprovalDecision(approval.Id, approval.ApproverUserId, approver?.Role));
        }
        // Without a consumed token, a reason that requires approval fails even for an actor
        // holding the capability.
        if (reason.RequiresApproval || !hasActorCapability)
            return Result.Failure<AdjustmentApprovalDecision>(Error.Forbidden("Bu işlem için yönetici onayı gerekir."));
        return Result.Success(new AdjustmentApprovalDecision(null, null, null));
    }

    /// <summary>
    /// A null item maps to NotSent, and statuses not listed fall back to the enum name.
    /// </summary>
    public static string Stage(KitchenTicketItem item)
        => item?.Status switch { KitchenItemStatus.Pending => "Pending", KitchenItemStatus.Preparing => "Preparing", KitchenItemStatus.Ready => "Ready", KitchenItemStatus.PickedUp => "PickedUp", KitchenItemStatus.Served => "Served", KitchenItemStatus.Voided => "Voided", null => "NotSent", _ => item.Status.ToString() };

    /// <summary>
    /// Pending, Voided and a null item all count as not started.
    /// </summary>
    public static bool PreparationStarted(KitchenTicketItem item)
        => item is { Status: KitchenItemStatus.Preparing or KitchenItemStatus.Ready or KitchenItemStatus.PickedUp or KitchenItemStatus.Served };
}

internal sealed record AdjustmentReasonDecision(AdjustmentReason? Reason, string Code, string Name, string? Text, bool RequiresApproval);

internal sealed record AdjustmentApprovalDecision(Guid? ApprovalId, Guid? ApprovedBy, UserRole? ApprovedRole);
