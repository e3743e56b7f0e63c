/*
 * Describes a web menu theme as nested immutable records that System.Text.Json maps to and from
 * JSON under camelCase keys. WebMenuTheme is the root and holds optional colors, fonts, header and
 * footer groups, plus a logo string, a preset name and a gradient flag. Nearly every property is
 * left out of written JSON when null, so a theme carries only the parts that were set.
 */
using System.Text.Json.Serialization;

namespace Pellenex.Application.Services.WebMenu;

/// <summary>
/// Each colour is a plain string, and no format is checked here. Although the properties are
/// declared non-nullable, a null value at run time is still skipped on write by the WhenWritingNull
/// rule.
/// </summary>
public sealed record WebMenuThemeColors(
    [property: JsonPropertyName("background"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Background,
    [property: JsonPropertyName("surface"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Surface,
    [property: JsonPropertyName("text"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Text,
    [property: JsonPropertyName("muted"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Muted,
    [property: JsonPropertyName("accent"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Accent,
    [property: JsonPropertyName("accentText"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string AccentText);

public sealed record WebMenuThemeFonts(
    [property: JsonPropertyName("heading"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Heading,
    [property: JsonPropertyName("body"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Body,
    [property: JsonPropertyName("price"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Price);

public sealed record WebMenuThemeHeader(
    [property: JsonPropertyName("tagline"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Tagline,
    [property: JsonPropertyName("sloganLine1"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string SloganLine1,
    [property: JsonPropertyName("sloganLine2"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string SloganLine2,
    [property: JsonPropertyName("hours"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Hours);

/// <summary>
/// Footer fields are free text, with no check here on the form of the address, Instagram handle or
/// website.
/// </summary>
public sealed record WebMenuThemeFooter(
    [property: JsonPropertyName("address"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Address,
    [property: JsonPropertyName("instagram"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Instagram,
    [property: JsonPropertyName("website"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Website,
    [property: JsonPropertyName("legalNote"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string LegalNote);

/// <summary>
/// Preset has no ignore rule, so a null preset is written as "preset": null rather than dropped.
/// Gradient is a bool, so it is written every time, false included. A null group such as Colors is
/// left out of the output as a whole.
/// </summary>
public sealed record WebMenuTheme(
    [property: JsonPropertyName("preset")] string? Preset,
    [property: JsonPropertyName("colors"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] WebMenuThemeColors? Colors,
    [property: JsonPropertyName("fonts"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] WebMenuThemeFonts? Fonts,
    [property: JsonPropertyName("logo"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Logo,
    [property: JsonPropertyName("gradient")] bool Gradient,
    [property: JsonPropertyName("header"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] WebMenuThemeHeader? Header,
    [property: JsonPropertyName("footer"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] WebMenuThemeFooter? Footer);
