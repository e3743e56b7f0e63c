using Pellenex.Domain.Purchasing;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Tedarikçi ödemeleri.</summary>
public interface ISupplierPaymentRepository : IRepository<SupplierPayment>;
