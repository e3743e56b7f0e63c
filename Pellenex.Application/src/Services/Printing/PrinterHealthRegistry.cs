/*
 * Keeps each printer's health in one in-process dictionary, guarded by a single lock. Connect
 * failures raise a counter until the threshold marks the printer down. A success, or a reachable
 * probe, deletes the entry. DueForProbe lists down printers whose probe interval has passed. Each
 * Record method and Forget returns a transition only when the down state actually flips.
 * PrinterFailoverPolicy.Describe reads Get and IsDown to choose a Failover or Error view.
 */
using Pellenex.Domain.Printing;

namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Yazıcı sağlık durumunun TEK kaynağı (singleton, süreç içi).
/// Tüm erişim kısa bir kilit altında; sorgu metotları kopya döndürür (çağıran kilit
/// bekletmez).
/// </summary>
public sealed class PrinterHealthRegistry
{
    /// <summary>
    /// Every read and write of _entries happens inside a lock on this object.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<Guid, PrinterHealthEntry> _entries = [];

    /// <summary>Yazıcı 'down' mı (kısa kilitli okuma).</summary>
    public bool IsDown(Guid printerId)
    {
        lock (_gate)
        {
            return _entries.TryGetValue(printerId, out var e) && e.IsDown;
        }
    }

    /// <summary>Anlık kopya (kilitsiz dışı kullanım; ölçü/self-check).</summary>
    public PrinterHealthEntry? Get(Guid printerId)
    {
        lock (_gate)
        {
            return _entries.GetValueOrDefault(printerId);
        }
    }

    /// <summary>'Down' yazıcı sayısı (ölçü amaçlı).</summary>
    public int DownCount
    {
        get { lock (_gate) { return _entries.Values.Count(e => e.IsDown); } }
    }

    public PrinterHealthTransition? RecordConnectFailure(Printer printer, string error, int threshold, DateTime nowUtc)
    {
        lock (_gate)
        {
            var cur = _entries.GetValueOrDefault(printer.Id) ?? NewEntry(printer);
            var failures = cur.ConsecutiveFailures + 1;
            // A threshold below 1 counts as 1. With threshold 3, the first two failures leave the
            // printer up and the third marks it down. A down printer stays down until
            // RecordSuccess or Forget.
            var nowDown = cur.IsDown || failures >= Math.Max(1, threshold);
            // DownSinceUtc keeps the first down moment. LastProbeUtc is stamped at the up-to-down
            // flip, so the first probe waits a full interval.
            _entries[printer.Id] = cur with
            {
                Name = printer.Name,
                ConsecutiveFailures = failures,
                IsDown = nowDown,
                DownSinceUtc = nowDown ? cur.DownSinceUtc ?? nowUtc : null,
                LastError = error,
                LastProbeUtc = nowDown && !cur.IsDown ? nowUtc : cur.LastProbeUtc,
            };
            // Further failures while already down return null, so the down transition is reported
            // once.
            return nowDown && !cur.IsDown
                ? new(printer.TenantId, printer.BranchId, printer.Id, printer.Name, true, error, nowUtc)
                : null;
        }
    }

    public PrinterHealthTransition? RecordSuccess(Printer printer, DateTime nowUtc)
    {
        lock (_gate)
        {
            var cur = _entries.GetValueOrDefault(printer.Id);
            if (cur is null) return null;
            // Removing the entry also resets the failure count to zero.
            _entries.Remove(printer.Id);
            return cur.IsDown
                ? new(cur.TenantId, cur.BranchId, printer.Id, printer.Name, false, null, nowUtc)
                : null;
        }
    }

    public PrinterHealthTransition? RecordProbe(Printer printer, bool reachable, DateTime nowUtc)
    {
        if (reachable) return RecordSuccess(printer, nowUtc);
        lock (_gate)
        {
            // An unreachable probe only restarts the probe interval. Printers without an entry are
            // ignored.
            if (_entries.TryGetValue(printer.Id, out var cur))
                _entries[printer.Id] = cur with { LastProbeUtc = nowUtc };
            return null;
        }
    }

    public IReadOnlyList<PrinterHealthEntry> DueForProbe(Guid tenantId, DateTime nowUtc, TimeSpan interval)
    {
        lock (_gate)
        {
            // Example: last probe at 10:00 with a 30 s interval makes the printer due from
            // 10:00:30.
            return _entries.Values
                .Where(e => e.IsDown && e.TenantId == tenantId
                    && (e.LastProbeUtc ?? e.DownSinceUtc ?? DateTime.MinValue) + interval <= nowUtc)
                .ToList();
        }
    }

    public PrinterHealthTransition? Forget(Guid printerId, DateTime nowUtc)
    {
        lock (_gate)
        {
            // Reports an up transition only when the removed entry was down.
            if (!_entries.Remove(printerId, out var e) || !e.IsDown) return null;
            return new(e.TenantId, e.BranchId, printerId, e.Name, false, null, nowUtc);
        }
    }

    private static PrinterHealthEntry NewEntry(Printer p) =>
        new(p.Id, p.TenantId, p.BranchId, p.Name, 0, false, null, null, null);
}
