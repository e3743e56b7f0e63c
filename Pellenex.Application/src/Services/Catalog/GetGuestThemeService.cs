namespace Pellenex.Application.Services.Catalog;

using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;

/// <summary>The public route's look: the guest theme behind a token that is still active, else null.</summary>
public sealed class GetGuestThemeService
{
    private readonly IUnitOfWork _uow;
    private readonly IQrMenuTokenRepository _tokens;
    private readonly IWebMenuSettingsRepository _settings;
    private readonly GuestMenuThemeResolver _resolver;

    public GetGuestThemeService(
        IUnitOfWork uow,
        IQrMenuTokenRepository tokens,
        IWebMenuSettingsRepository settings,
        GuestMenuThemeResolver resolver)
    {
        _uow = uow;
        _tokens = tokens;
        _settings = settings;
        _resolver = resolver;
    }

    /// <summary>
    /// The guest menu's look for a token that is still active — the same contract as the menu itself, so a
    /// token cannot mint a theme without minting a menu. The theme carries no credential.
    /// </summary>
    public async Task<GuestMenuTheme?> GetThemeAsync(string? token, CancellationToken ct = default)
    {
        // A malformed token returns null before any transaction is opened. The caller gets the
        // same null as for an unknown or inactive token.
        if (!QrMenuTokenCodec.IsWellFormed(token))
        {
            return null;
        }

        // Both reads run inside one transaction.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Only the token's hash is looked up. An unknown or inactive token gives null, so the
            // theme is resolved only for a token the menu itself would accept.
            return await _tokens.FindActiveByHashAsync(QrMenuTokenCodec.Hash(token!), ct).ConfigureAwait(false) is null
                ? null
                : await _resolver.ResolveAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Read only: a rollback, not a commit.
            await _uow.RollbackAsync().ConfigureAwait(false);
        }
    }

    /// <summary>The stored logo bytes for a token that is still active, else null.</summary>
    public async Task<QrMenuLogo?> GetLogoAsync(string? token, CancellationToken ct = default)
    {
        if (!QrMenuTokenCodec.IsWellFormed(token))
        {
            return null;
        }

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // This is the same active-token check as for the theme, so the logo is only served
            // where the menu is.
            return await _tokens.FindActiveByHashAsync(QrMenuTokenCodec.Hash(token!), ct).ConfigureAwait(false) is null
                ? null
                : await _settings.GetLogoAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // The rollback also runs when a read throws, so no transaction is left open.
            await _uow.RollbackAsync().ConfigureAwait(false);
        }
    }
}
