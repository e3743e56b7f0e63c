/*
 * Immutable records carry web menu appearance data: the current view, selectable designs, an
 * appearance input, and the State, Changed, Retry and Error outcome of one cycle.
 */
using System;

namespace Pellenex.Application.Services.WebMenu;

public sealed record WebMenuAppearanceView(string Mode, Guid? DesignId, string DesignName, bool DesignMissing, string Preset, string Accent, bool Gradient, string? WelcomeText = null, string? FooterNote = null, bool HasLogo = false, int LogoVersion = 0);
public sealed record WebMenuDesignOption(Guid Id, string Name, string Kind, bool HasLogo);
/// <summary>
/// Unlike the view record, Preset, Accent and Gradient are nullable here, and it has no logo
/// fields.
/// </summary>
public sealed record WebMenuAppearanceInput(string Mode, Guid? DesignId, string? Preset, string? Accent, bool? Gradient, string? WelcomeText = null, string? FooterNote = null);
public sealed record WebMenuCycleResult(string State, bool Changed, bool Retry, string? Error);
