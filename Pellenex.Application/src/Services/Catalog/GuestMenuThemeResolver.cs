namespace Pellenex.Application.Services.Catalog;

using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Catalog;
using Pellenex.Application.Services.WebMenu;

/// <summary>
/// Composes the guest menu's look from <see cref="WebMenuSettingsRow"/> — a named preset, or a studio
/// design's final colors — plus the designer's texts and (for a design) header/footer blocks. Shared by the
/// customer QR menu and the manager's live preview, so both read one set of rules (<see cref="GuestMenuTheme"/>).
/// </summary>
public sealed class GuestMenuThemeResolver
{
    private readonly IWebMenuSettingsRepository _settings;
    private readonly IMenuDesignRepository _designs;

    public GuestMenuThemeResolver(IWebMenuSettingsRepository settings, IMenuDesignRepository designs)
    {
        _settings = settings;
        _designs = designs;
    }

    /// <summary>The theme from the stored settings row — what the customer menu uses.</summary>
    public Task<GuestMenuTheme> ResolveAsync(CancellationToken ct = default)
        => ResolveAsync(draft: null, ct);

    /// <summary>
    /// The theme, optionally over an unsaved <paramref name="draft"/> — so the designer previews exactly what
    /// it would publish without saving first and without duplicating these rules in JavaScript. A design's
    /// saved colors stay live underneath a preset-only draft, so switching back shows the old design intact;
    /// the preset is computed from the draft's own fields, never the stored row.
    /// </summary>
    public async Task<GuestMenuTheme> ResolveAsync(WebMenuAppearanceInput? draft, CancellationToken ct = default)
    {
        var row = await _settings.GetAsync(ct).ConfigureAwait(false);
        if (draft is not null)
        {
            // With no saved settings yet, a blank row gives the draft something to sit on, so a
            // preview works before the first save. The fetched row is changed only in memory; this
            // method never writes it back.
            row ??= new WebMenuSettingsRow();
            // A draft without a mode falls back to "default", which neither the design path nor
            // the preset path matches.
            row.AppearanceMode = draft.Mode ?? "default";
            row.AppearanceDesignId = draft.DesignId;
            row.AppearancePreset = draft.Preset;
            row.AppearanceAccent = draft.Accent;
            // A draft that leaves the gradient unset means the gradient is off.
            row.AppearanceGradient = draft.Gradient ?? false;
            row.WelcomeText = draft.WelcomeText;
            row.FooterNote = draft.FooterNote;
        }

        return Compose(row, await ReadDesignAsync(row, ct).ConfigureAwait(false));
    }

    private async Task<WebMenuTheme?> ReadDesignAsync(WebMenuSettingsRow? row, CancellationToken ct)
    {
        // A design is read only in "design" mode with a design id. Any other mode, or a missing
        // id, returns null, and Compose takes the preset path.
        if (row is null || row.AppearanceMode != "design" || row.AppearanceDesignId is not { } id)
        {
            return null;
        }

        var design = await _designs.GetAsync(id, ct).ConfigureAwait(false);
        // A missing design also returns null. With mode "design", Compose then finds neither a
        // preset nor a design, so the gradient is off.
        return design is null
            ? null
            // The design's own gradient setting, unless the per-page switch overrides it.
            : WebMenuThemeBuilder.FromDesign(design.DocumentJson, null, row.AppearanceGradient);
    }

    /// <summary>
    /// The theme for a saved settings row + an optionally already-built <paramref name="design"/> theme
    /// (pure, so the customer menu and the preview can never disagree). Free text runs through
    /// <see cref="WebMenuThemeBuilder.CleanFreeText"/> on both paths, with invalid text falling back to its
    /// default — so the designer's texts and gradient switch still apply to a saved design.
    /// </summary>
    public static GuestMenuTheme Compose(WebMenuSettingsRow? row, WebMenuTheme? design)
    {
        if (row is null)
        {
            // No settings row means no preset, no texts and no logo.
            return GuestMenuTheme.ForPreset(null);
        }

        var welcome = WebMenuThemeBuilder.CleanFreeText(row.WelcomeText, 200, string.Empty, out var welcomeError);
        var footer = WebMenuThemeBuilder.CleanFreeText(row.FooterNote, 300, string.Empty, out var footerError);
        // Text that fails cleaning is dropped entirely (null), not replaced by the empty default.
        if (welcomeError is not null)
        {
            welcome = null;
        }

        if (footerError is not null)
        {
            footer = null;
        }

        if (design is not null)
        {
            // A design carries its own header/footer blocks and custom colors; the designer's wording
            // still overrides its own text.
            return GuestMenuTheme.Resolve(
                design.Preset,
                design,
                design.Gradient,
                welcome,
                footer,
                design.Header,
                design.Footer,
                row.LogoVersion,
                row.HasLogo);
        }

        // Only "preset" mode uses the stored preset and accent. "default" mode, and "design" mode
        // whose design could not be read, get neither.
        var preset = row.AppearanceMode == "preset" ? row.AppearancePreset : null;
        var manual = row.AppearanceMode == "preset"
            ? WebMenuThemeBuilder.FromPreset(preset, row.AppearanceAccent, row.AppearanceGradient)
            : null;
        // The gradient comes from the built preset theme; without one it is off.
        return GuestMenuTheme.Resolve(preset, manual, manual?.Gradient ?? false, welcome, footer, null, null, row.LogoVersion, row.HasLogo);
    }
}
