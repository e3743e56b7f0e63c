/*
 * Holds a Mikro balance lookup outcome: availability, balance, cari code, message.
 */
namespace Pellenex.Integrations.Mikro.Customers;

public sealed record MikroBalanceResult(
    bool Available,
    decimal? Balance,
    string? CariKod,
    string? Message);
