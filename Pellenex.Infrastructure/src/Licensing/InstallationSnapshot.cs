namespace Pellenex.Infrastructure.Licensing;

/// <summary>
/// What the periodic report may see: counts and structured business fields.
/// </summary>
public sealed record InstallationFacts(
    int TerminalCount,
    bool FiscalEnabled,
    InstallationBusiness Business);

/// <summary>
/// Each business field is carried as its own string.
/// </summary>
public sealed record InstallationBusiness(
    string Title,
    string TaxNo,
    string TaxOffice,
    string Phone,
    string Address);
