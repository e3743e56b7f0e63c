namespace Pellenex.Application.Services.Catalog;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Printing;
using Pellenex.Application.Services.Setup;
using Pellenex.Application.Services.WebMenu;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Options;

/// <summary>
/// The staff use cases for the guest menu's look: previewing it over the active branch's menu, and managing
/// the optional logo (set / clear / read).
/// </summary>
public sealed class GuestMenuLookService
{
    private readonly IUnitOfWork _uow;
    private readonly IWebMenuSettingsRepository _settings;
    private readonly GuestMenuThemeResolver _resolver;
    private readonly IMenuPublicationRepository _publications;
    private readonly IBranchRepository _branches;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly IOptions<ReceiptPrintOptions> _printOptions;

    public GuestMenuLookService(
        IUnitOfWork uow,
        IWebMenuSettingsRepository settings,
        GuestMenuThemeResolver resolver,
        IMenuPublicationRepository publications,
        IBranchRepository branches,
        IPosSession session,
        IClock clock,
        IOptions<ReceiptPrintOptions> printOptions)
    {
        _uow = uow;
        _settings = settings;
        _resolver = resolver;
        _publications = publications;
        _branches = branches;
        _session = session;
        _clock = clock;
        _printOptions = printOptions;
    }

    /// <summary>
    /// The guest menu as the designer sees it: the active branch's latest publication rendered with the same
    /// pure builder + renderer the public route uses, so the preview CANNOT drift from what a guest gets. It
    /// deliberately does NOT require a publication — while nothing is published the designer can still see
    /// their look, over a sample menu (clearly flagged) built through the same code path. Returns the complete
    /// document for an <c>srcdoc</c> iframe.
    /// </summary>
    /// <param name="draft">
    /// An unsaved look (the designer's current choices) — composed by the resolver's own rules, so what is
    /// previewed is exactly what Publish would store; null previews the saved look. Normalized the way Publish
    /// normalizes, so a hand-crafted request cannot preview something that would not save.
    /// </param>
    public async Task<Result<string>> PreviewAsync(WebMenuAppearanceInput? draft, CancellationToken ct = default)
    {
        if (draft is not null)
        {
            // The draft is replaced by its normalized form. A validation error is returned before
            // any transaction is opened.
            draft = WebMenuSyncService.NormalizeAppearance(draft, out var lookError);
            if (lookError is not null)
            {
                return Result.Failure<string>(Error.Validation(lookError));
            }
        }

        // All preview reads share one transaction, which is rolled back because nothing is
        // written.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var theme = await _resolver.ResolveAsync(draft, ct).ConfigureAwait(false);
            // Logo bytes are loaded only when the theme says a logo exists.
            var logo = theme.HasLogo
                ? await _settings.GetLogoAsync(ct).ConfigureAwait(false)
                : null;
            // The logo is what the page will actually fetch, so the preview never shows a dead image.
            theme = theme with { HasLogo = logo is not null };

            var branchId = _session.BranchId;
            // An unknown branch leaves the branch name null in the header; the preview still
            // renders.
            var branch = await _branches.GetByIdAsync(branchId, ct).ConfigureAwait(false);
            var header = new PriceListHeader(_printOptions.Value.BusinessName, branch?.Name);

            var publication = await _publications.GetLatestAsync(branchId, ct).ConfigureAwait(false);
            string? notice = null;
            GuestMenu menu;
            if (publication is not null)
            {
                // No filter — this is a preview.
                menu = GuestMenuBuilder.Build(header, publication.Version, publication.PublishedAtUtc, publication.ContentJson, new HashSet<Guid>());
            }
            else
            {
                // The sample is stamped with version 1 and the current time. The notice tells the
                // designer it is not the real menu.
                menu = SampleMenu(header, _clock.UtcNow);
                notice = "Örnek menü: bu şubede henüz yayınlanmış menü yok, görünüm örnek ürünlerle gösteriliyor.";
            }

            // The logo is inlined as a data URI because the preview is a self-contained srcdoc
            // document. For example, a PNG becomes "data:image/png;base64," followed by the bytes.
            var logoSrc = logo is null ? null : "data:" + logo.ContentType + ";base64," + Convert.ToBase64String(logo.Data);
            return Result.Success(GuestMenuHtmlRenderer.Render(menu, theme, logoSrc, notice));
        }
        finally
        {
            // Read only: a rollback, not a commit.
            await _uow.RollbackAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Stores the logo (replacing any prior one). Bytes are re-checked server-side.</summary>
    public async Task<Result> SetLogoAsync(byte[] data, string? contentType, CancellationToken ct = default)
    {
        // Validation runs before any transaction is opened. The content type stored is the checked
        // value, not the raw argument.
        var check = QrMenuLogoCheck.Validate(data, contentType);
        if (check.IsFailure)
        {
            return Result.Failure(check.Error);
        }

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The logo columns live on the settings row, so the row must exist before they can be
            // written.
            await EnsureRowAsync(ct).ConfigureAwait(false);
            await _settings.SetLogoAsync(data, check.Value, _session.UserId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success();
        }
        catch
        {
            // Errors after validation are not turned into a failed Result. The transaction is
            // rolled back and the exception propagates.
            await _uow.RollbackAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Removes the logo. A no-op when there is none.</summary>
    public async Task<Result> ClearLogoAsync(CancellationToken ct = default)
    {
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The row is not created here, unlike SetLogoAsync.
            await _settings.ClearLogoAsync(_session.UserId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success();
        }
        catch
        {
            await _uow.RollbackAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>The stored logo, for serving it; a not-found failure when there is none.</summary>
    public async Task<Result<QrMenuLogo>> GetLogoAsync(CancellationToken ct = default)
    {
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var logo = await _settings.GetLogoAsync(ct).ConfigureAwait(false);
            // "not_found" is the failure code the caller receives when no logo is stored.
            return logo is null ? Result.Failure<QrMenuLogo>(new Error("not_found", "Logo bulunamadı.")) : Result.Success(logo);
        }
        finally
        {
            await _uow.RollbackAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Ensures the settings row exists (the logo columns live on it).</summary>
    private async Task EnsureRowAsync(CancellationToken ct)
    {
        // An existing row is left untouched; only its logo columns change afterwards.
        if (await _settings.GetAsync(ct).ConfigureAwait(false) is not null)
        {
            return;
        }

        var now = _clock.UtcNow;
        await _settings.InsertAsync(
            new WebMenuSettingsRow
            {
                Id = Guid.NewGuid(),
                BranchId = _session.BranchId == Guid.Empty ? null : _session.BranchId,
                CreatedAtUtc = now,
                CreatedBy = _session.UserId,
                UpdatedAtUtc = now,
                UpdatedBy = _session.UserId,
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The preview fallback while no menu is published — a small, clearly a sample, but realistic set so the
    /// designer judges the look on a whole menu, not two lonely cards.
    /// </summary>
    private static GuestMenu SampleMenu(PriceListHeader header, DateTime nowUtc)
        => new(
            "tr",
            header.BusinessName,
            header.BranchName,
            1,
            nowUtc,
            true,
            "Basılı fiyat listesini garsonunuzdan isteyebilirsiniz.",
            [
                new GuestMenuCategory(
                    "Çorbalar",
                    [SampleItem("Mercimek çorbası", "Limon ile servis edilir", 90), SampleItem("Ezogelin çorbası", null, 95)],
                    null,
                    null),
                new GuestMenuCategory(
                    "İçecekler",
                    [SampleItem("Çay", null, 20), SampleItem("Ayran", null, 35), SampleItem("Limonata", "Ev yapımı", 60)],
                    null,
                    null),
            ],
            null);

    /// <summary>
    /// Sample items carry Guid.Empty as their id because they are not real products.
    /// </summary>
    internal static GuestMenuItem SampleItem(string name, string? desc, decimal price)
        => new(Guid.Empty, name, desc, price, true, null, Array.Empty<GuestMenuOptionGroup>(), null, null, null, null);
}
