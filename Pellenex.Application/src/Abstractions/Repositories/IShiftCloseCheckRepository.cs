using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Kapanış kontrol paneli için, vardiya kapatmadan bağımsız, okunan sayımlar.</summary>
public interface IShiftCloseCheckRepository
{
    /// <summary>
    /// The branch id is required, and there is no tenant-wide variant.
    /// </summary>
    Task<ShiftCloseCheckData> GetAsync(Guid branchId, CancellationToken ct = default);
}
