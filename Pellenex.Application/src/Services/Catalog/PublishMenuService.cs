/*
 * Publishes the active menu of the session's branch as a new numbered publication, all inside one
 * ReadCommitted unit of work. ExecuteAsync loads the menu at the current clock time and runs
 * MenuValidator. Any error-severity issue rolls back and returns a "menu_invalid" failure that
 * carries the issues. Otherwise MenuPublicationContent.Build produces the JSON and hash, the next
 * version is fetched, and the publication is inserted and committed. Any exception rolls back and
 * rethrows.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Sync;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

/// <summary>Aktif menünün salt okunur POS snapshot'ını versiyonlar.</summary>
public sealed class PublishMenuService
{
    private readonly IUnitOfWork _uow;
    private readonly IMenuCatalogRepository _catalog;
    private readonly IMenuPublicationRepository _publications;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    /// <summary>
    /// The node is null when the five-argument constructor is used, and IsHq is then false.
    /// </summary>
    private readonly ISyncNodeInfo? _node;

    public PublishMenuService(
        IUnitOfWork uow, IMenuCatalogRepository catalog, IMenuPublicationRepository publications,
        IPosSession session, IClock clock)
        : this(uow, catalog, publications, session, clock, null)
    {
    }

    public PublishMenuService(
        IUnitOfWork uow, IMenuCatalogRepository catalog, IMenuPublicationRepository publications,
        IPosSession session, IClock clock, ISyncNodeInfo? node)
    {
        _uow = uow;
        _catalog = catalog;
        _publications = publications;
        _session = session;
        _clock = clock;
        _node = node;
    }

    public async Task<Result<PublishedMenuResult>> ExecuteAsync(
        string? note, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // A single timestamp serves as both the menu's effective time and PublishedAtUtc.
            var now = _clock.UtcNow;
            var products = await _catalog.ListActiveMenuAsync(_session.BranchId, now, ct).ConfigureAwait(false);

            // Doğrulama otoritatif engeldir: hata varsa yayın reddedilir.
            var issues = MenuValidator.Validate(products).ToList();
            // Issues of any other severity don't block publishing.
            if (issues.Any(x => x.Severity == "error"))
            {
                // This rollback happens before returning, so the catch block doesn't run for
                // validation failures.
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<PublishedMenuResult>(new Error(
                    "menu_invalid",
                    "Menü doğrulamasında hatalar var.",
                    new Dictionary<string, object?> { ["issues"] = issues }));
            }

            var (json, hash) = MenuPublicationContent.Build(products);
            // The version is read inside the open transaction, just before the insert.
            var version = await _publications.GetNextVersionAsync(_session.BranchId, ct).ConfigureAwait(false);
            var publication = new MenuPublication
            {
                BranchId = _session.BranchId,
                Version = version,
                PublishedAtUtc = now,
                PublishedBy = _session.UserId ?? Guid.Empty,
                Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
                ContentHash = hash,
                ContentJson = json,
                // Hub node'unda yapılan yayın HQ yayını olarak işaretlenir.
                IsHq = _node?.Role == SyncNodeRole.Hub,
                CreatedBy = _session.UserId,
                UpdatedBy = _session.UserId,
            };
            await _publications.InsertAsync(publication, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // The result holds the version, time and hash, but not the JSON.
            return Result.Success(new PublishedMenuResult(version, now, hash));
        }
        catch
        {
            // CancellationToken.None lets the rollback run even after ct is cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}

/// <summary>
/// Carries one modifier option's fields, including IsActive and SortOrder, the values that
/// MenuPublicationContent.Options filters and sorts on.
/// </summary>
public sealed record ModifierOptionView(Guid Id, string Name, decimal PriceDelta, bool IsDefault, bool IsActive, int SortOrder);
