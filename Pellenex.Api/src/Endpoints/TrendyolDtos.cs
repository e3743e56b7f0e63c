/*
 * Request bodies for platform order accept and reject, product mapping and availability.
 */
namespace Pellenex.Api.Endpoints;

public sealed record AcceptPlatformOrderRequest(int? PrepMinutes, int? PreparationMinutes = null)
{
    /// <summary>
    /// PrepMinutes wins, so (10, 15) gives 10 and (null, 15) gives 15.
    /// </summary>
    public int? Effective => PrepMinutes ?? PreparationMinutes;
}

public sealed record RejectPlatformOrderRequest(string Reason, string Message);

public sealed record UpsertPlatformMappingRequest(string RemoteCode, Guid ProductId);

public sealed record SetProductAvailabilityRequest(bool Available);
