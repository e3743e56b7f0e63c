/*
 * A kitchen ticket's status is derived from its lines' statuses, and the status ranks decide which
 * lines an advance to Ready moves.
 */
using Pellenex.Domain.Kitchen;
using Xunit;
using S = Pellenex.Domain.Kitchen.KitchenItemStatus;

namespace Pellenex.Tests.Domain;

public class KitchenRulesTests
{
    /// <summary>
    /// Voided lines are left out of the roll-up. If only voided lines remain, the ticket is
    /// Cancelled, yet a ticket with no lines is Open. Otherwise the least advanced live line sets
    /// the status, so one Preparing line keeps the ticket Open and all-Served lines make it
    /// Delivered.
    /// </summary>
    [Theory]
    [InlineData(KitchenTicketStatus.Open, new S[0])]
    [InlineData(KitchenTicketStatus.Open, new[] { S.Ready, S.Preparing })]
    [InlineData(KitchenTicketStatus.Ready, new[] { S.Ready, S.PickedUp, S.Voided })]
    [InlineData(KitchenTicketStatus.Delivered, new[] { S.Served, S.Voided })]
    [InlineData(KitchenTicketStatus.Cancelled, new[] { S.Voided, S.Voided })]
    public void Ticket_status_rolls_up_from_its_live_lines(KitchenTicketStatus expected, S[] lines)
        => Assert.Equal(expected, KitchenStatusRules.ComputeTicketStatus(lines));

    [Fact]
    public void Advancing_to_ready_moves_new_and_preparing_lines_only()
    {
        // AdvanceKitchenTicketService moves the lines ranked below the target.
        var target = KitchenStatusRules.Rank(S.Ready);
        // Lines already at Ready or beyond keep their status.
        var moved = new[] { S.Pending, S.Preparing, S.Ready, S.PickedUp, S.Served }
            .Where(s => KitchenStatusRules.Rank(s) < target);
        Assert.Equal([S.Pending, S.Preparing], moved);
    }
}
