using Pellenex.Domain.Finance;

namespace Pellenex.Application.Abstractions.Repositories;

// No joined list accessor exists, so the (ListAsync) joined list method is added
// here directly rather than in a shared base — this is the module's one exception to the shared
// IRepository<T>.
public interface IIncomeExpenseEntryRepository : IRepository<IncomeExpenseEntry>
{
    /// <summary>
    /// from and to are DateOnly, so the range runs by calendar date, not by UTC instant.
    /// </summary>
    Task<IReadOnlyList<IncomeExpenseEntryListRow>> ListAsync(
        DateOnly? from, DateOnly? to, IncomeExpenseKind? kind, Guid? typeId,
        CancellationToken ct = default);
}
