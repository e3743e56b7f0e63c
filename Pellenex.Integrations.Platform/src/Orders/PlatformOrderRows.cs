using System.Text.Json;
using System.Text.Json.Serialization;
using Pellenex.Integrations.Platform.Persistence;

namespace Pellenex.Integrations.Platform.Orders;

/// <summary>
/// The boundary between platform-specific ingest and the shared worker: every
/// platform's <see cref="PlatformOrder"/> folds into the same raw-snapshot row,
/// so the worker stays blind to which platform a batch came from.
/// </summary>
public static class PlatformOrderRows
{
    /// <summary>
    /// The snapshot's items array is the normalized line serialization
    /// (name/quantity/paidPrice/remoteCode/comment/toppings), not the platform's raw
    /// order body.
    /// </summary>
    public static ExternalOrderRow FromOrder(
        PlatformOrder order, string platform, Guid branchId, string remoteOrderId,
        long? seq, string? rawBodyProtected, DateTime nowUtc)
    {
        // Empty toppings become null, and WhenWritingNull drops every null field, so a plain line
        // is serialized with only the fields it actually has.
        var itemsJson = JsonSerializer.Serialize(order.Lines.Select(l => new
        {
            name = l.Name,
            quantity = l.Quantity,
            paidPrice = l.PaidPrice,
            remoteCode = l.RemoteCode,
            comment = l.Comment,
            toppings = l.Toppings.Count > 0 ? l.Toppings : null,
        }), new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });

        // Each call takes a new Id, so building twice for the same order gives two distinct rows.
        // The raw body is stored exactly as passed; only the remote id is cleaned and the phone
        // masked here.
        return new ExternalOrderRow
        {
            Id = Guid.NewGuid(),
            BranchId = branchId,
            Platform = platform,
            Token = order.Token,
            PlatformCode = order.Code,
            ShortCode = order.ShortCode,
            RemoteOrderId = PlatformText.Clean(remoteOrderId),
            OrderType = order.OrderType,
            IsTest = order.IsTest,
            IsPreorder = order.IsPreOrder,
            PaymentStatus = order.PaymentStatus,
            PaymentType = order.PaymentType,
            CustomerName = order.CustomerName,
            CustomerPhoneMasked = PlatformText.MaskPhone(order.CustomerPhone),
            Comment = order.CustomerComment,
            ItemsJson = itemsJson,
            PriceJson = order.PriceJson,
            PlatformTotal = order.LinesTotal,
            ExpiryUtc = order.ExpiryUtc,
            ReceivedAtUtc = nowUtc,
            EventSeq = seq,
            RawBody = rawBodyProtected,
            SourceApp = order.SourceApp,
        };
    }
}
