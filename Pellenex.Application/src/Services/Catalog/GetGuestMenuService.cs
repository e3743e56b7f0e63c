using System.Data;
using System.Security.Cryptography;
using System.Text;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Printing;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Printing;
using Pellenex.Application.Services.Setup;
using Microsoft.Extensions.Options;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// The public hot path: given a signed token,
/// resolve branch → publication → availability → GuestMenu. Everything is read inside
/// one READ COMMITTED transaction, and the menu always comes from the branch the token
/// names. The pin stamp / cache are the API's concern; this is read-only and the
/// transaction is always rolled back.
/// </summary>
public sealed class GetGuestMenuService(
    IUnitOfWork uow,
    IQrMenuTokenRepository tokens,
    IMenuPublicationRepository publications,
    IProductAvailabilityRepository availability,
    IBranchRepository branches,
    IOptions<ReceiptPrintOptions> printOptions,
    IClock clock,
    GuestMenuThemeResolver? themes = null)
{
    public async Task<GuestMenuLookup> ExecuteAsync(string token, CancellationToken ct = default)
    {
        // Malformed tokens are rejected before any transaction is opened.
        if (!QrMenuTokenCodec.IsWellFormed(token))
            return GuestMenuLookup.Invalid;

        var hash = QrMenuTokenCodec.Hash(token);
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var entry = await tokens.FindActiveByHashAsync(hash, ct).ConfigureAwait(false);
            // FixedTimeEquals returns false when the byte lengths differ, so a stored hash of
            // another length is also rejected.
            if (entry is null || !CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(entry.TokenHash), Encoding.ASCII.GetBytes(hash)))
                return GuestMenuLookup.Invalid; // not ours

            var publication = await publications.GetLatestAsync(entry.BranchId, ct).ConfigureAwait(false);
            if (publication is null)
                return new GuestMenuLookup(GuestMenuStatus.NotPublished, null, entry.TableId, null);

            // Only availability rows active at the current clock time mark items as out of stock.
            var unavailable = await availability.ListActiveByBranchAsync(entry.BranchId, clock.UtcNow, ct).ConfigureAwait(false);
            var set = unavailable.Select(x => x.ProductId).ToHashSet();

            var branch = await branches.GetByIdAsync(entry.BranchId, ct).ConfigureAwait(false);
            // If the branch is not found, its name is null, and the builder leaves the branch name
            // out.
            var header = new PriceListHeader(printOptions.Value.BusinessName, branch?.Name);

            var menu = GuestMenuBuilder.Build(header, publication.Version, publication.PublishedAtUtc,
                publication.ContentJson, set);

            // Brand resolver reads tenant Settings (global_query_filters.md); a failure
            // only withholds the colours.
            GuestMenuTheme? theme = null;
            if (themes != null)
            {
                try { theme = await themes.ResolveAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { theme = null; }
            }
            return new GuestMenuLookup(GuestMenuStatus.Ok, menu, entry.TableId, theme);
        }
        finally
        {
            // CancellationToken.None lets the rollback run even after ct is cancelled. Every early
            // return above also passes through here.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); // read-only
        }
    }
}
