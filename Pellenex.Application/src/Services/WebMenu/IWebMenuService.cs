/*
 * Contracts for two credentialed web-menu clients. The cloud client checks which image hashes are
 * missing, uploads images with their content type, and publishes or withdraws a snapshot JSON
 * string. The relay client pulls data and writes a list of statuses back in one request.
 */
namespace Pellenex.Application.Services.WebMenu;

public interface IWebMenuCloudClient
{
    /// <summary>A credential exists.</summary>
    bool HasCredential { get; }

    Task<IReadOnlyList<string>> MissingImagesAsync(IReadOnlyList<string> hashes, CancellationToken ct);

    Task UploadImageAsync(string sha256, string contentType, byte[] data, CancellationToken ct);

    Task PublishAsync(string snapshotJson, CancellationToken ct);

    Task UnpublishAsync(CancellationToken ct);
}

public interface IWebMenuRelayClient
{
    /// <summary>A credential exists.</summary>
    bool HasCredential { get; }

    Task<RelayPull> PullAsync(CancellationToken ct);

    /// <summary>Writes the whole batch in one request.</summary>
    Task WriteStatusAsync(IReadOnlyList<RelayStatus> items, CancellationToken ct);
}
