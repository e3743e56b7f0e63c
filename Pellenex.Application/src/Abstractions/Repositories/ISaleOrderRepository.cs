using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن سفارش (شمارهٔ سفارش و صف سفارش‌های باز)</summary>
public interface ISaleOrderRepository
{
    /// <summary>شمارهٔ سفارش بعدی یک شعبه برای تاریخ کاری داده‌شده</summary>
    Task<int> NextOrderNoAsync(Guid branchId, DateOnly businessDate, CancellationToken ct = default);

    /// <summary>وضعیت انجام سفارش را به‌روز می‌کند</summary>
    Task UpdateFulfillmentAsync(Sale sale, CancellationToken ct = default);

    /// <summary>سفارش‌های باز یک شعبه</summary>
    Task<IReadOnlyList<OrderQueueRow>> ListOpenAsync(Guid branchId, CancellationToken ct = default);

    /// <summary>سفارش‌های پیک یک شعبه در بازهٔ داده‌شده.</summary>
    Task<IReadOnlyList<OrderQueueRow>> ListCourierOrdersAsync(Guid branchId, DateTime startUtc, DateTime endUtc, CancellationToken ct = default);

    /// <summary>
    /// یک سفارش را می‌خواند؛ نبودن = <c>null</c>.
    /// </summary>
    Task<OrderQueueRow?> GetRowAsync(Guid saleId, CancellationToken ct = default);
}
