/*
 * Resolves a menu version argument, loads the matching published menu for the session's branch
 * inside a read-committed unit of work, and returns it rendered as an HTML price list. Input is
 * validated before the unit of work begins, so bad input never opens it. The unit of work is
 * rolled back in the finally block on every path, whether the method returns a failure, a success
 * or throws.
 */
using System.Data;
using System.Globalization;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Printing;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Options;

namespace Pellenex.Application.Services.Setup;

public sealed class GetMenuPriceListService
{
    private readonly IUnitOfWork _uow;
    private readonly IMenuPublicationRepository _publications;
    private readonly IBranchRepository _branches;
    private readonly IPosSession _session;
    private readonly IOptions<ReceiptPrintOptions> _printOptions;

    public GetMenuPriceListService(
        IUnitOfWork uow,
        IMenuPublicationRepository publications,
        IBranchRepository branches,
        IPosSession session,
        IOptions<ReceiptPrintOptions> printOptions)
    {
        _uow = uow;
        _publications = publications;
        _branches = branches;
        _session = session;
        _printOptions = printOptions;
    }

    /// <param name="versionOrAlias">"latest" ya da bir menu surum numarasi.</param>
    public async Task<Result<string>> ExecuteAsync(string? versionOrAlias, CancellationToken ct = default)
    {
        int? version = null;
        // "latest" is matched after trimming and ignoring case; null fails this comparison and
        // then fails TryParse, so it ends in the validation error.
        if (!string.Equals(versionOrAlias?.Trim(), "latest", StringComparison.OrdinalIgnoreCase))
        {
            // NumberStyles.None allows only digits, so " 3" (no trim here), "+3" and "3.0" are
            // rejected; "0" parses but fails the positive check.
            if (!int.TryParse(versionOrAlias, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
                return Result.Failure<string>(Error.Validation("Menü sürümü pozitif bir sayı ya da 'latest' olmalı."));
            version = parsed;
        }

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var publication = version is null
                ? await _publications.GetLatestAsync(_session.BranchId, ct).ConfigureAwait(false)
                : await _publications.GetByVersionAsync(_session.BranchId, version.Value, ct).ConfigureAwait(false);

            if (publication is null)
                return Result.Failure<string>(new Error("not_found", "Yayımlanmış menü sürümü bulunamadı."));

            // A missing branch is tolerated: the header then carries a null branch name, and the
            // renderer falls back to the business name or a default title.
            var branch = await _branches.GetByIdAsync(_session.BranchId, ct).ConfigureAwait(false);
            var header = new PriceListHeader(_printOptions.Value.BusinessName, branch?.Name);

            return Result.Success(MenuPriceListRenderer.Render(header, publication.Version, publication.PublishedAtUtc, publication.ContentJson));
        }
        finally
        {
            // CancellationToken.None lets the rollback still run after the caller's token has been
            // cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
