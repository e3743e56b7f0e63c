namespace Pellenex.Application.Services.Kiosk;

/// <summary>
/// What the kiosk sends per cart line when placing an order.
/// </summary>
/// <param name="ComboOptionIds">
/// For combo-anchored lines: the per-tier picks the customer made in the
/// combo configurator.
/// </param>
public sealed record KioskOrderLineInput(
    Guid ProductId,
    int Quantity,
    IReadOnlyList<Guid> OptionIds,
    IReadOnlyList<Guid> ComboOptionIds);
