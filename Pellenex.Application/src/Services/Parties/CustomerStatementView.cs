namespace Pellenex.Application.Services.Parties;

/// <summary>Müşteri hesap özeti ekranında gösterilen tek bir satır.</summary>
public sealed record CustomerStatementLine(DateTime? DateUtc, string Kind, string RefNo, string Note, decimal Amount, Guid? SaleId = null);

/// <summary>Müşteri özeti DTO'su.</summary>
public sealed record CustomerStatementDto(IReadOnlyList<CustomerStatementLine> Lines, decimal TotalDebt, decimal TotalCollection, decimal CurrentBalance);
