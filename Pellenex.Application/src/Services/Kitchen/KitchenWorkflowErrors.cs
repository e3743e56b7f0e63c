/*
 * Builds the conflict errors that the kitchen services return when a ticket is cancelled or
 * closed, or when a guarded line transition fails. The message depends on the line's status at
 * failure time and on the status that was attempted.
 */
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Pellenex.Shared.Errors;

namespace Pellenex.Application.Services.Kitchen;

/// <summary>Maps line transition outcomes to user-safe, stable-code errors.</summary>
public static class KitchenWorkflowErrors
{
    public const string KitchenCannotDeliver =
        "Mutfak teslim işaretleyemez; servis ekranını kullanın.";

    public static Error? TicketClosed(KitchenTicket ticket)
    {
        // Cancelled is checked first, so a cancelled ticket that also has a close time reports
        // cancellation rather than closure.
        if (ticket.Status == KitchenTicketStatus.Cancelled)
            return Error.Conflict("Mutfak fişi iptal edildi.");
        if (ticket.ClosedAtUtc is not null)
            return Error.Conflict("Mutfak fişi kapalı.");
        return null;
    }

    public static Error Conflict(KitchenItemTransition transition, KitchenItemStatus attempted)
    {
        // A missing CurrentStatus becomes the enum default and goes through the switch like any
        // other status. Arms are tried in order, so the guarded PickedUp arm must stay above the
        // plain one. Any combination not listed falls to the generic changed-status message.
        var current = transition.CurrentStatus.GetValueOrDefault();
        var message = current switch
        {
            KitchenItemStatus.PickedUp when attempted == KitchenItemStatus.Ready =>
                "Bu kalemi " + NameOrDefault(transition.PickedUpByName) + " servise aldı; mutfak durumu değiştirilemez.",
            KitchenItemStatus.PickedUp => "Bu kalemi " + NameOrDefault(transition.PickedUpByName) + " servise aldı.",
            KitchenItemStatus.Served => "Bu kalem zaten teslim edildi.",
            KitchenItemStatus.Voided => "Bu kalem iptal edildi.",
            KitchenItemStatus.Ready when attempted == KitchenItemStatus.Ready =>
                "Bu kalem zaten hazır.",
            KitchenItemStatus.Ready when attempted == KitchenItemStatus.Preparing =>
                "Bu kalem zaten hazır; geri alınamaz.",
            KitchenItemStatus.Preparing when attempted == KitchenItemStatus.Preparing =>
                "Bu kalem zaten hazırlanıyor.",
            KitchenItemStatus.Pending or KitchenItemStatus.Preparing
                when attempted is KitchenItemStatus.Served or KitchenItemStatus.PickedUp =>
                "Kalem henüz hazır değil (güncel durum: " + KitchenStatusRules.DisplayName(current) + ").",
            _ => "Kalem durumu değişti (güncel durum: " + KitchenStatusRules.DisplayName(current) + ").",
        };
        return Error.Conflict(message);
    }

    /// <summary>
    /// Falls back to a generic phrase when the picker's name is null or blank. Otherwise the name
    /// is trimmed.
    /// </summary>
    private static string NameOrDefault(string? name) =>
        string.IsNullOrWhiteSpace(name) ? "başka bir çalışan" : name.Trim();
}
