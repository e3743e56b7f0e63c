using System.Collections.Concurrent;
using Pellenex.Integrations.Platform;
using Pellenex.Integrations.Trendyol.Client;
using Pellenex.Integrations.Trendyol.Orders;
using Pellenex.Integrations.Trendyol.Settings;

namespace Pellenex.Integrations.Trendyol;

/// <summary>
/// Çalışan 5 sn'de bir döner; kapı her (kiracı, şube) için poll'u
/// <see cref="TrendyolOptions.PollIntervalSeconds"/> aralığına indirir.
/// </summary>
public sealed class TrendyolPollGate
{
    private readonly ConcurrentDictionary<(Guid Tenant, Guid Branch), DateTime> _last = new();

    /// <summary>Aralık dolduysa zamanı kaydeder ve <c>true</c> döner.</summary>
    public bool TryEnter(Guid tenantId, Guid branchId, DateTime nowUtc, TimeSpan interval)
    {
        var key = (tenantId, branchId);
        if (_last.TryGetValue(key, out var last) && nowUtc - last < interval) return false;
        _last[key] = nowUtc;
        return true;
    }
}

public sealed partial class TrendyolChannel
{
    /// <summary>
    /// Paketleri çeker: <see cref="PollStatuses"/>, sayfa başına <see cref="PageSize"/>, en çok <see cref="MaxPages"/> sayfa.
    /// İlk poll <see cref="InitialLookback"/> geriye, sonrakiler son değişim zamanından <see cref="Overlap"/> geriye bakar.
    /// </summary>
    public async Task PullAsync(ChannelBranch branch, CancellationToken ct)
    {
        TrendyolSettings s = (TrendyolSettings)branch.Settings;
        if (!gate.TryEnter(tenant.TenantId, s.BranchId, Now, Interval))
            return;

        long nowMs = new DateTimeOffset(Now).ToUnixTimeMilliseconds();
        long since = s.PollWatermarkMs > 0
            ? s.PollWatermarkMs - (long)Overlap.TotalMilliseconds
            : nowMs - (long)InitialLookback.TotalMilliseconds;
        TrendyolConnection conn = s.ToConnection(options);
        long mark = s.PollWatermarkMs;

        for (int page = 0; page < MaxPages; page++)
        {
            TrendyolResult<TrendyolPackagePage> r = await client.GetPackagesAsync(conn, PollStatuses, since, page, PageSize, ct);
            if (!r.Ok)
            {
                await SavePollStateAsync(s.BranchId, null, r.Error, ct);
                return;
            }

            foreach (string raw in r.Value!.Packages)
            {
                await ProcessPackageAsync(s.BranchId, raw, ct);
                mark = Math.Max(mark, TrendyolPackageParser.ModificationMs(raw) ?? 0);
            }

            if (page + 1 >= r.Value.TotalPages)
                break;
        }

        await SavePollStateAsync(s.BranchId, mark > 0 ? mark : null, null, ct);
    }
}
