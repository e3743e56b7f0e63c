/*
 * GiftCard.IsExpired is checked at its edge. A card with no expiry never expires. A card whose
 * expiry is exactly now already counts as expired, while one expiring a second later does not.
 */
using Pellenex.Domain.GiftCards;
using Xunit;

namespace Pellenex.Tests.Domain;

public class GiftCardRulesTests
{
    private static readonly DateTime Now = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(null, false)]
    [InlineData(0, true)]
    [InlineData(1, false)]
    public void A_card_is_expired_from_its_expiry_instant_on(int? expiresInSeconds, bool expired)
    {
        var card = new GiftCard { ExpiresAtUtc = expiresInSeconds is { } s ? Now.AddSeconds(s) : null };
        Assert.Equal(expired, card.IsExpired(Now));
    }
}
