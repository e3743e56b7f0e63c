namespace Pellenex.Application.Services.Parties;

/// <summary>İçe aktarım satırı; <see cref="Status"/> Ready/Created/Skipped/Failed (UZ-2).</summary>
public sealed record CustomerImportRow(int Row, string? Name, string? Phone, decimal OpeningBalance, decimal CreditLimit, string Status, string? Message);

/// <summary>Müşteri içe aktarım sonucu (UZ-2); satır sayaçları, toplam açılış bakiyesi, kaydedilip kaydedilmediği ve satır ayrıntıları.</summary>
public sealed record CustomerImportResult(int Total, int Ready, int Skipped, int Failed, int Created, decimal OpeningBalance, bool Committed, IReadOnlyList<CustomerImportRow> Rows);
