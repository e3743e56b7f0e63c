/*
 * Runs one endpoint read inside a unit-of-work transaction and always rolls it back in finally,
 * even when the work throws. The result is shaped as an HTTP response: the plain overload wraps
 * any value in 200. The optional variant returns a literal JSON null with 200 when nothing is
 * found, and the not-found variant returns 404 instead. The default isolation level is
 * ReadCommitted.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Microsoft.AspNetCore.Http;

namespace Pellenex.Api.Bootstrap;

// Salt-okunur tek deyim uç noktaları için READ COMMITTED okuma kapsamı.
public static class ReadScope
{
    public static Task<IResult> ReadAsync<T>(
        IUnitOfWork uow, Func<CancellationToken, Task<T>> work, CancellationToken ct)
        => ReadAsync(uow, IsolationLevel.ReadCommitted, work, ct);

    public static async Task<IResult> ReadAsync<T>(
        IUnitOfWork uow, IsolationLevel isolation, Func<CancellationToken, Task<T>> work, CancellationToken ct)
    {
        await uow.BeginAsync(isolation, ct).ConfigureAwait(false);
        try { return Results.Ok(await work(ct).ConfigureAwait(false)); }
        finally { await uow.RollbackAsync(ct).ConfigureAwait(false); } // salt-okunur: yazma yok, geri al
    }

    /// <summary>Isolated optional read: 200 {null} when missing.</summary>
    public static async Task<IResult> ReadOptionalAsync<T>(
        IUnitOfWork uow, Func<CancellationToken, Task<T?>> work, CancellationToken ct) where T : class
    {
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            T? value = await work(ct).ConfigureAwait(false);
            // Results.Text writes the JSON token null with status 200, so clients receive a body
            // rather than an empty response.
            return value is null ? Results.Text("null", "application/json") : Results.Ok(value);
        }
        finally { await uow.RollbackAsync(ct).ConfigureAwait(false); }
    }

    /// <summary>Isolated nullable read: 404 when missing, 200 when present.</summary>
    public static async Task<IResult> ReadOrNotFoundAsync<T>(
        IUnitOfWork uow, Func<CancellationToken, Task<T?>> work, CancellationToken ct) where T : class
    {
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            T? value = await work(ct).ConfigureAwait(false);
            return value is null ? Results.NotFound() : Results.Ok(value);
        }
        finally { await uow.RollbackAsync(ct).ConfigureAwait(false); }
    }
}
