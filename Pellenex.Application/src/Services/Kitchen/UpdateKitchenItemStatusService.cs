using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Kitchen;

/// <summary>
/// Mutfak kalem durum geçişi.
/// Yalnız yasal geçişler: <c>Pending→Preparing</c>, <c>{Pending,Preparing}→Ready</c>.
/// <c>Teslim</c> bu servisin işi değildir.
/// </summary>
public sealed class UpdateKitchenItemStatusService
{
    /// <summary>
    /// Preparing is reachable only from Pending, so a Ready item cannot return to Preparing
    /// through this service.
    /// </summary>
    private static readonly KitchenItemStatus[] FromForPreparing = [KitchenItemStatus.Pending];
    /// <summary>
    /// Ready may skip Preparing and come straight from Pending.
    /// </summary>
    private static readonly KitchenItemStatus[] FromForReady = [KitchenItemStatus.Pending, KitchenItemStatus.Preparing];

    private readonly KitchenItemTransitionRunner _runner;
    private readonly IPosSession? _session;

    public UpdateKitchenItemStatusService(
        IUnitOfWork uow,
        IKitchenTicketRepository tickets,
        IKitchenTicketItemRepository items,
        IKitchenWorkflowRepository workflow,
        IClock clock,
        ILogger<UpdateKitchenItemStatusService> logger,
        IPosSession? session = null)
    {
        _runner = new KitchenItemTransitionRunner(uow, tickets, items, workflow, clock, logger);
        _session = session;
    }

    /// <summary>
    /// Yasal bir mutfak geçişi: (<paramref name="itemId"/>, <paramref name="newStatus"/>); isteği yapanı
    /// <see cref="IPosSession.UserId"/>'dan alır.
    /// </summary>
    public async Task<Result<Unit>> ExecuteAsync(Guid itemId, KitchenItemStatus newStatus, CancellationToken ct = default)
    {
        // Any target other than Preparing or Ready maps to null, including Pending and Cancelled.
        KitchenItemStatus[]? from = newStatus switch
        {
            KitchenItemStatus.Preparing => FromForPreparing,
            KitchenItemStatus.Ready => FromForReady,
            _ => null,
        };

        // This check runs before the null test so that Served and PickedUp get a conflict
        // pointing to the service screen rather than the generic validation message.
        if (newStatus is KitchenItemStatus.Served or KitchenItemStatus.PickedUp)
        {
            return Result.Failure<Unit>(Error.Conflict("Mutfak teslim işaretleyemez; servis ekranını kullanın."));
        }

        if (from is null)
        {
            return Result.Failure<Unit>(Error.Validation("Geçerli bir mutfak durumu seçin: Preparing veya Ready."));
        }

        var result = await _runner.RunAsync(itemId, from, newStatus, _session?.UserId, ct).ConfigureAwait(false);
        // Only success or the error is passed on; the runner's value is dropped.
        return result.IsSuccess
            ? Result.Success(Unit.Value)
            : Result.Failure<Unit>(result.Error!);
    }

    /// <summary>Kardeş kalemlerden fiş durumunu türetir.</summary>
    public static KitchenTicketStatus ComputeTicketStatus(IReadOnlyList<KitchenTicketItem> siblings) =>
        KitchenStatusRules.ComputeTicketStatus(siblings.Select(s => s.Status));
}
