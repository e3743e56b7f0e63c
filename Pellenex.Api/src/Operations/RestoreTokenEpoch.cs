using System.Globalization;
using System.Security.Claims;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Operations;

/// <summary>
/// Son başarılı geri yüklemenin tamamlanma anını tutar. Bu andan ÖNCE verilmiş
/// her token eski sayılır; geri yüklemeden önce oturum açmış olanlar, geri
/// yüklemeden sonra o token'larla işlem yapamaz.
/// </summary>
public sealed class RestoreTokenEpoch
{
    private readonly Lazy<long?> _notBeforeUnix;

    public RestoreTokenEpoch(IOptions<BackupOptions> options, ILogger<RestoreTokenEpoch> logger)
    {
        // The result file is read only once per process, because the class is registered as a
        // singleton. A restore applied later is seen only after a restart.
        _notBeforeUnix = new Lazy<long?>(() =>
        {
            try
            {
                RestoreResult? result = new RestoreStateStore(options.Value.ResolveRestoreDir()).ReadResult();
                if (result is not { State: "Succeeded" })
                {
                    return null;
                }

                // The kind is forced to Utc so that DateTimeOffset does not apply the local offset
                // to an Unspecified value.
                DateTime completedUtc = DateTime.SpecifyKind(result.CompletedAtUtc, DateTimeKind.Utc);
                return new DateTimeOffset(completedUtc).ToUnixTimeSeconds();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Geri yükleme zamanı okunamadı; token kapısı devre dışı.");
                return null;
            }
        }, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>Token son başarılı geri yüklemeden önce verilmişse true.</summary>
    public bool IsIssuedBeforeRestore(ClaimsPrincipal? principal)
    {
        long? notBefore = _notBeforeUnix.Value;
        // When no restore has succeeded, or the result could not be read, no token is treated as
        // stale.
        if (notBefore is null) return false;

        string? raw = principal?.FindFirst("iat")?.Value;
        if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long issuedAt))
        {
            // iat yoksa saat damgası kanıtlanamaz: yaşlı varsayılarak kapatılır (güvenli taraf).
            return true;
        }

        // The comparison is in whole Unix seconds. With notBefore 1700, iat 1699 is stale and iat
        // 1700 is not.
        return issuedAt < notBefore.Value;
    }
}
