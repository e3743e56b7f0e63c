using System;
using Pellenex.Domain.Printing;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن الگوهای رسید (<see cref="IRepository{TEntity}"/>).</summary>
public interface IReceiptTemplateRepository : IRepository<ReceiptTemplateDefinition>
{
    /// <summary>پیش‌فرضِ فعالِ شعبه در نوع داده‌شده.</summary>
    System.Threading.Tasks.Task<ReceiptTemplateDefinition?> FindDefaultAsync(Guid branchId, ReceiptTemplateType type, System.Threading.CancellationToken ct = default);
}
