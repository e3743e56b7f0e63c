using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Satış iadeleri (başlık kayıtları).</summary>
public interface IRefundRepository : IRepository<Refund>;
