using System.Linq;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Only Id, Code, Name and IsDefault are projected, so no other branch field reaches
/// unauthenticated callers. No RequireModule applies, so licensing never hides this list.
/// </summary>
public static class BranchEndpoints
{
    /// <summary>
    /// Aktif şubeleri döner. Anonim: istemci daha token almadan
    /// şube listesini çekip hangi veritabanına bağlanacağını seçiyor.
    /// </summary>
    public static IEndpointRouteBuilder MapBranchEndpoints(this IEndpointRouteBuilder app)
    {
        // Şube listesi — lisans yüzeyinin dışında, anonim.
        app.MapGet("/api/v1/branches", (IUnitOfWork uow, IBranchRepository repo, CancellationToken ct) =>
                ReadScope.ReadAsync(uow, async c =>
                    (await repo.ListActiveAsync(c))
                        .Select(b => new BranchSummary(b.Id, b.Code, b.Name, b.IsDefault))
                        .ToList(), ct))
            .AllowAnonymous();

        return app;
    }
}
