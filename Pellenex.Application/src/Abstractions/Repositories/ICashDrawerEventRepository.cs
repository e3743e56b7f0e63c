using Pellenex.Domain.Cash;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Para çekmecesi açılış kayıtları.</summary>
public interface ICashDrawerEventRepository : IRepository<CashDrawerEvent>;
