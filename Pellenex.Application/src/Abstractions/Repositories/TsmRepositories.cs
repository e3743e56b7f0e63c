namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Protokol/»Öglűs¸drĂŠ megjelenĂ­tĂŠsĂŠhez minimĂĄlis mezĹk.</summary>
public sealed record TsmBranchSettingsRow(Guid BranchId, string Email, string PasswordProtected);

/// <summary>Egy terminĂĄl â Czl Kassza oldali azonosĂ­tĂł + teszt eredmĂŠny (bemenet idĹbĂŠlyeggel).</summary>
public sealed record TsmTerminalRow(
    Guid TerminalId,
    string Csn,
    bool AllDevices,
    string? MatchId,
    string? MatchName,
    DateTime? TestedAtUtc);
