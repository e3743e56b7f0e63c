/*
 * Opens a ReadCommitted unit of work, loads the sale through LockForUpdateAsync and hands it to
 * KitchenTicketIssuer.IssuePendingAsync, committing only when issuing succeeds. A missing sale, an
 * issuer failure or a thrown exception each ends in a rollback, so nothing from a failed attempt
 * is committed. ExecuteAsync is a thin wrapper that reduces the detailed result to the first
 * ticket's id.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Printing;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Kitchen;

/// <summary>
/// Turns a sale's un-printed lines into a kitchen ticket.
/// </summary>
public sealed class IssueKitchenTicketService
{
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly KitchenTicketIssuer _issuer;
    private readonly ILogger<IssueKitchenTicketService> _logger;

    /// <summary>
    /// ActivatorUtilitiesConstructor marks this overload as the one dependency injection should
    /// prefer when both constructors could be satisfied.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public IssueKitchenTicketService(
        IUnitOfWork uow,
        ISaleRepository sales,
        KitchenTicketIssuer issuer,
        ILogger<IssueKitchenTicketService> logger)
    {
        _uow = uow;
        _sales = sales;
        _issuer = issuer;
        _logger = logger;
    }

    /// <summary>
    /// Builds its own KitchenTicketIssuer from the individual repositories. It passes in the same
    /// uow instance this service uses to begin and commit, and hands printJobs on as given,
    /// including null.
    /// </summary>
    public IssueKitchenTicketService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ISaleItemRepository saleItems,
        IKitchenTicketRepository tickets,
        IKitchenTicketItemRepository ticketItems,
        IPrinterRepository printers,
        ITableRepository tables,
        PrintKitchenTicketService kitchenPrint,
        ITicketNumberGenerator numbers,
        IClock clock,
        ILogger<IssueKitchenTicketService> logger,
        IPrintJobRepository? printJobs = null)
        : this(
            uow,
            sales,
            new KitchenTicketIssuer(
                uow,
                saleItems,
                tickets,
                ticketItems,
                printers,
                tables,
                kitchenPrint,
                numbers,
                clock,
                printJobs: printJobs),
            logger)
    {
    }

    /// <summary>
    /// Takes Tickets[0] without a check, so a successful detailed result is expected to hold at
    /// least one ticket. The station defaults to "main".
    /// </summary>
    public async Task<Result<Guid>> ExecuteAsync(
        Guid saleId, string station = "main", CancellationToken ct = default, string? note = null)
    {
        var result = await ExecuteDetailedAsync(saleId, station, ct, note).ConfigureAwait(false);
        return result.IsFailure
            ? Result.Failure<Guid>(result.Error)
            : Result.Success(result.Value.Tickets[0].Ticket.Id);
    }

    public async Task<Result<IssuedKitchenTickets>> ExecuteDetailedAsync(
        Guid saleId,
        string station = "main",
        CancellationToken ct = default,
        string? note = null,
        Guid? appendRequestId = null)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var sale = await _sales.LockForUpdateAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<IssuedKitchenTickets>(new Error("not_found", "Adisyon bulunamadı."));
            }

            // The issuer does the work on the loaded sale. This method only owns the transaction
            // boundary around it.
            var issued = await _issuer.IssuePendingAsync(
                    sale,
                    station,
                    note,
                    ct,
                    appendRequestId)
                .ConfigureAwait(false);
            if (issued.IsFailure)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<IssuedKitchenTickets>(issued.Error);
            }

            // Logging happens only after the commit and describes only the first ticket, even when
            // several were issued.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            var printed = issued.Value.Tickets[0];
            _logger.LogInformation(
                "{SaleId} adisyonu için {Station} istasyonuna {ItemCount} kalemli {Number} mutfak fişi gönderildi.",
                sale.Id,
                printed.Ticket.Station,
                printed.Items.Count,
                printed.Ticket.Number);
            return Result.Success(issued.Value);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{SaleId} adisyonunun mutfak fişi oluşturulamadı.", saleId);
            // CancellationToken.None keeps a cancelled ct from interrupting the rollback.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<IssuedKitchenTickets>(
                Error.Unexpected("Mutfak fişi oluşturulamadı. Lütfen yeniden deneyin."));
        }
    }
}
