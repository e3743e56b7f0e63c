/*
 * Shared compile-time defaults for the agent: its port and API path prefix.
 */
namespace Pellenex.Fiscal.Contracts;

public static class FiscalAgentDefaults
{
    public const int Port = 5088;
    public const string ApiPrefix = "/v1";
}
