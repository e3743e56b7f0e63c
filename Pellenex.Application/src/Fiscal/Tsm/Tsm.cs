/*
 * Contracts for a TSM gateway. A protector converts a secret between its plain and stored forms.
 * An outcome enum lists gateway results. A client makes six order and match calls, each taking
 * TsmCredentials and an optional cancellation token and returning its payload inside a TsmResponse
 * wrapper.
 */
namespace Pellenex.Application.Fiscal.Tsm;

/// <summary>Protects and restores the stored TSM secret.</summary>
public interface ITsmSecretProtector
{
    string Protect(string plain);
    /// <summary>
    /// Takes the stored form produced by Protect and gives back the plain secret.
    /// </summary>
    string Unprotect(string stored);
}

public enum TsmOutcome { Ok, NotFound, Rejected, AuthFailed, RateLimited, Unavailable, Forbidden, Gone }

/// <summary>The TSM gateway client.</summary>
public interface ITsmClient
{
    Task<TsmResponse<IReadOnlyList<TsmMatch>>> GetMatchesAsync(TsmCredentials credentials, CancellationToken ct = default);
    Task<TsmResponse<TsmOrder>> AddOrderAsync(TsmCredentials credentials, TsmNewOrder order, CancellationToken ct = default);
    Task<TsmResponse<TsmOrder>> GetOrderAsync(TsmCredentials credentials, string orderId, string csn, CancellationToken ct = default);
    /// <summary>
    /// Filters orders by csn, match id, an integer no and a status string together.
    /// </summary>
    Task<TsmResponse<IReadOnlyList<TsmOrder>>> FindOrdersAsync(TsmCredentials credentials, string csn, string matchId, int no, string status, CancellationToken ct = default);
    Task<TsmResponse<bool>> DeleteOrderAsync(TsmCredentials credentials, string orderId, CancellationToken ct = default);
    Task<TsmResponse<bool>> MarkProcessedAsync(TsmCredentials credentials, string orderId, string csn, CancellationToken ct = default);
}
