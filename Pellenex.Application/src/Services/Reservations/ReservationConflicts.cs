using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Reservations;

namespace Pellenex.Application.Services.Reservations;

/// <summary>Bir masa çakışması: çakışan rezervasyon VEYA şu an dolu masa.</summary>
public sealed record ReservationConflict(
    Guid TableId,
    string TableCode,
    DateTime StartsAtUtc,
    DateTime EndsAtUtc,
    string? Initials,
    string Kind,
    Guid? ReservationId);

/// <summary>
/// Çakışma analizi — saf hesap. Adayın zaman penceresiyle çakışan
/// rezervasyonları ve şu an dolu masaları listeler.
/// </summary>
public static class ReservationConflicts
{
    public const string KindReservation = "reservation";
    public const string KindOccupied = "occupied";

    /// <summary>Şu an dolu masa bu kadar dakika daha dolu sayılır.</summary>
    public const int OccupiedLeadMinutes = 60;

    public const string ConflictReason = "reservation_conflict";
    public const string ConflictMessage =
        "Seçilen masa zamanı başka bir rezervasyonla ya da dolu masayla çakışıyor. "
        + "Çakışmayı görüp yine de kaydetmek için onay verin.";

    /// <summary>
    /// The intervals are half-open, so a booking from 19:00 to 20:00 does not overlap one from
    /// 20:00 to 21:00.
    /// </summary>
    public static bool Overlaps(DateTime aStart, DateTime aEnd, DateTime bStart, DateTime bEnd)
        => aStart < bEnd && bStart < aEnd;

    /// <summary>
    /// Adayın masalarıyla çakışanlar ve şu an dolu masalar; masa koduna göre
    /// (ordinal), sonra başlangıç zamanına göre sıralı. Aynı masada birden çok
    /// çakışma ayrı satırlar olarak döner.
    /// </summary>
    public static IReadOnlyList<ReservationConflict> Find(
        DateTime startsAtUtc,
        int durationMinutes,
        IEnumerable<ReservationTableSlot> slots,
        Guid? selfId,
        IReadOnlyDictionary<Guid, string> occupiedTables,
        DateTime nowUtc)
    {
        var end = startsAtUtc.AddMinutes(durationMinutes);
        var conflicts = new List<ReservationConflict>();

        foreach (var slot in slots)
        {
            // When an existing reservation is edited, its own slots are ignored.
            if (selfId is not null && slot.ReservationId == selfId) continue;
            // Only Booked and Seated reservations block a table. Any other status is ignored.
            if (slot.Status is not (ReservationStatus.Booked or ReservationStatus.Seated)) continue;

            var slotEnd = slot.StartsAtUtc.AddMinutes(slot.DurationMinutes);
            if (!Overlaps(startsAtUtc, end, slot.StartsAtUtc, slotEnd)) continue;

            // Aynı rezervasyon aynı masada iki kez sayılmaz.
            if (conflicts.Any(c => c.ReservationId == slot.ReservationId && c.TableId == slot.TableId))
                continue;

            conflicts.Add(new ReservationConflict(
                slot.TableId, slot.TableCode, slot.StartsAtUtc, slotEnd,
                ReservationPii.Initials(slot.CustomerName), KindReservation, slot.ReservationId));
        }

        // An occupied table counts as busy from now for OccupiedLeadMinutes. It is checked only
        // when the candidate falls inside that window.
        var occupiedEnd = nowUtc.AddMinutes(OccupiedLeadMinutes);
        if (Overlaps(startsAtUtc, end, nowUtc, occupiedEnd))
        {
            foreach (var (tableId, tableCode) in occupiedTables)
            {
                // A table already listed with a reservation conflict is not listed again as
                // occupied.
                if (conflicts.Any(c => c.TableId == tableId)) continue;
                conflicts.Add(new ReservationConflict(
                    tableId, tableCode, nowUtc, occupiedEnd, null, KindOccupied, null));
            }
        }

        // The ordinal comparison compares the codes character by character, so "T10" sorts before
        // "T2".
        return conflicts
            .OrderBy(c => c.TableCode, StringComparer.Ordinal)
            .ThenBy(c => c.StartsAtUtc)
            .ToList();
    }

    /// <summary>
    /// Masa kapasitesi uyarısı — bloklamaz:
    /// kişi sayısı seçilen masaların toplam kapasitesini aşıyorsa mesaj.
    /// Masa seçilmemişse veya kişi sayısı toplam kapasiteye sığıyorsa null.
    /// </summary>
    public static string? CapacityWarning(int partySize, int tablesCapacity, int tableCount)
        => tableCount > 0 && partySize > tablesCapacity
            ? $"Kişi sayısı ({partySize}) seçilen masaların kapasitesini ({tablesCapacity}) aşıyor."
            : null;
}
