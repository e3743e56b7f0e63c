/*
 * Immutable records holding settings, save requests, matches and test outcomes as plain data with
 * value equality.
 */
using System;
using System.Collections.Generic;
namespace Pellenex.Application.Fiscal.Tsm;
public sealed record TsmSettingsView(
    string BaseUrl,
    string Email,
    string Password,
    bool HasPassword,
    string Csn,
    bool AllDevices,
    string MatchId,
    string MatchName,
    DateTime? TestedAtUtc);
/// <summary>
/// AllDevices and MatchId are optional positional parameters, defaulting to false and null when a
/// caller omits them.
/// </summary>
public sealed record TsmSettingsSaveRequest(
    string Email,
    string Password,
    string Csn,
    bool AllDevices = false,
    string MatchId = null);
public sealed record TsmMatchView(
    string Id,
    string Name,
    string TaxPayerTitle,
    IReadOnlyList<string> Csn);
public sealed record TsmTestResult(
    bool Ok,
    string Message,
    string MatchId,
    string MatchName,
    IReadOnlyList<TsmMatchView> Matches);
