using System.Collections.Generic;

namespace Pellenex.Application.Services.Kitchen;

/// <summary>Açılan mutfak fişlerinin listesi.</summary>
public sealed record IssuedKitchenTickets(IReadOnlyList<IssuedKitchenTicket> Tickets);
