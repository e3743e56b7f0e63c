using Pellenex.Domain.Finance;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Gelir/gider türleri.</summary>
public interface IIncomeExpenseTypeRepository : IRepository<IncomeExpenseType>;
