using System;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Kitchen;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Kitchen;

/// <summary>
/// Servise alınmış kalemi geri bırakan akış. Kalem <c>in_service</c> → <c>ready</c>
/// dönüşür ve yeniden servise alınabilir olur.
/// <para>
/// <b>Yetki:</b> bu işlem yalnız yönetici (manager/admin) tarafından uygulanabilir.
/// Uygulayan ve nedeni denetim günlüğünde görünür.
/// </para>
/// </summary>
public sealed class ReleaseKitchenItemService
{
    /// <summary>Geri bırakma nedeninin izin verilen en büyük uzunluğu.</summary>
    public const int MaxReasonLength = 200;

    /// <summary>Geri bırakma yalnız servise alınmış kalemlere uygulanır.</summary>
    private static readonly KitchenItemStatus[] FromForRelease =
    {
        KitchenItemStatus.PickedUp
    };

    private IUnitOfWork _uow;
    private IKitchenTicketRepository _tickets;
    private IKitchenTicketItemRepository _items;
    private IKitchenWorkflowRepository _workflow;
    private IClock _clock;
    private ICurrentUser _currentUser;
    private ILogger<ReleaseKitchenItemService> _logger;

    public ReleaseKitchenItemService(
        IUnitOfWork uow,
        IKitchenTicketRepository tickets,
        IKitchenTicketItemRepository items,
        IKitchenWorkflowRepository workflow,
        IClock clock,
        ICurrentUser currentUser,
        ILogger<ReleaseKitchenItemService> logger)
    {
        _uow = uow;
        _tickets = tickets;
        _items = items;
        _workflow = workflow;
        _clock = clock;
        _currentUser = currentUser;
        _logger = logger;
    }

    /// <param name="itemId">Geri bırakılacak kalem.</param>
    /// <param name="reason">Geri bırakma nedeni (zorunlu, en çok <see cref="MaxReasonLength"/>).</param>
    /// <param name="ct">İptal.</param>
    public async Task<Result<KitchenTicketItem>> ExecuteAsync(Guid itemId, string reason, CancellationToken ct = default)
    {
        // Yetki: yalnız yönetici geri bırakabilir.
        ICurrentUser cu = _currentUser;
        // The role check runs before the reason is validated and before any database work, so a
        // non-manager is refused even with an empty reason.
        if (cu.Role is not (UserRole.Owner or UserRole.Manager or UserRole.Admin))
        {
            return Result.Failure<KitchenTicketItem>(
                new Error("forbidden", "Servise alınmış kalemi yalnız yönetici geri alabilir."));
        }

        // A null reason trims to null and fails the same way as blank or whitespace-only text.
        string? trimmed = reason?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return Result.Failure<KitchenTicketItem>(Error.Validation("Geri alma nedeni zorunludur."));
        }

        // The limit applies after trimming. For example, 205 characters that end in five spaces
        // pass as 200.
        if (trimmed.Length > MaxReasonLength)
        {
            return Result.Failure<KitchenTicketItem>(
                Error.Validation($"Geri alma nedeni en çok {MaxReasonLength} karakter olabilir."));
        }

        IUnitOfWork uow = _uow;
        IKitchenTicketRepository tickets = _tickets;
        IKitchenTicketItemRepository items = _items;
        IKitchenWorkflowRepository workflow = _workflow;
        IClock clock = _clock;
        ILogger<ReleaseKitchenItemService> logger = _logger;

        // Each call builds a fresh runner with the same dependencies the service holds.
        var runner = new KitchenItemTransitionRunner(uow, tickets, items, workflow, clock, logger);
        // Only PickedUp lines move back to Ready, and the manager is recorded as the actor.
        Result<KitchenTicketItem> result = await runner.RunAsync(
            itemId,
            FromForRelease,
            KitchenItemStatus.Ready,
            cu.UserId,
            ct).ConfigureAwait(false);

        // Denetim: uygulayan ve neden kayda geçer.
        if (result.IsSuccess)
        {
            // The audit entry is written only when the runner succeeds. It uses warning level and
            // records the trimmed reason.
            logger.LogWarning(
                "DENETİM: {UserId} ({Username}) kullanıcısı servise alınmış {ItemId} kalemini geri bıraktı. Neden: {Reason}",
                cu.UserId, cu.Username, itemId, trimmed);
        }

        return result;
    }
}
