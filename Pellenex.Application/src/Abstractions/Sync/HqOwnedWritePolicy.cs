using System.Linq;
using Pellenex.Shared.Errors;

namespace Pellenex.Application.Abstractions.Sync;

/// <summary>Merkez-sahipli tablolar için şube yazım kilidi politikası. Kilitli küme, Download küme tablolarından
/// <see cref="BranchWritableExceptions"/> dışında kalanlardan türetilir.</summary>
public static class HqOwnedWritePolicy
{
    public const string ErrorCode = "hq_owned";
    public const string Message = "Bu kayıt merkez tarafından yönetilir; şubede değiştirilemez.";

    /// <summary>Download küme tablolarından şubede kilitli OLMAYANlar: cari kayıtlar (müşteriler, tedarikçiler, müşteri adresleri).</summary>
    public static readonly IReadOnlySet<string> BranchWritableExceptions = new HashSet<string>(StringComparer.Ordinal)
    {
        "customers",
        "suppliers",
        "customer_addresses",
    };

    /// <summary>Şubede kilitlenen merkez-sahipli tablolar = Download küme tablolarından <see cref="BranchWritableExceptions"/>
    /// dışında kalanlar. Küme <see cref="SyncDirectionPolicy"/> ile kendiliğinden senkron kalır.</summary>
    public static readonly IReadOnlySet<string> LockedAggregates = new HashSet<string>(
        SyncDirectionPolicy.DownloadAggregates.Where(t => !BranchWritableExceptions.Contains(t)), StringComparer.Ordinal);

    public static Pellenex.Shared.Errors.Error Error { get; } = ErrorWith(Message);

    /// <summary>
    /// The lookup is case-sensitive. LockedAggregates reads BranchWritableExceptions during static
    /// initialisation, so it must stay declared below it.
    /// </summary>
    public static bool IsHqOwned(string aggregateType) => LockedAggregates.Contains(aggregateType);

    /// <summary>
    /// Only branches are locked, and one HQ-owned type in the list is enough. An empty list never
    /// locks.
    /// </summary>
    public static bool IsLocked(SyncNodeRole role, IEnumerable<string> aggregateTypes) =>
        role == SyncNodeRole.Branch && aggregateTypes.Any(IsHqOwned);

    /// <summary>Verilen tiplerden biri kilitlenebilen merkez-sahipli bir tablo değilse <see cref="ArgumentException"/> atar.</summary>
    public static void EnsureHqOwned(IEnumerable<string> aggregateTypes)
    {
        // Stops at the first type that is not lockable. An empty sequence passes.
        foreach (var type in aggregateTypes)
        {
            if (!IsHqOwned(type)) throw new ArgumentException($"'{type}' şubede kilitlenebilen merkez sahipli (Download, istisna dışı) bir tablo değil; şube yazım kilidi tanımlanamaz.", nameof(aggregateTypes));
        }
    }

    /// <summary>
    /// The code appears both as the error code and in the metadata under "code".
    /// </summary>
    public static Error ErrorWith(string message) => new(ErrorCode, message, new Dictionary<string, object?>(StringComparer.Ordinal) { ["code"] = ErrorCode });
}
