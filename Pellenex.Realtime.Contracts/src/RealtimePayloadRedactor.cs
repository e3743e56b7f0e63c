using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pellenex.Realtime.Contracts;

/// <summary>
/// Strips PII/secret fields out of an outbox payload JSON before it is
/// broadcast to a SignalR group. Each known aggregate type has its own set of
/// personal keys to remove; credential-like keys are removed on every path.
/// Outbox rows themselves are untouched; only the realtime fan-out path is
/// affected.
/// </summary>
public static class RealtimePayloadRedactor
{
    /// <summary>PII keys removed from payloads of the sales aggregate.</summary>
    private static readonly HashSet<string> SalesPersonalKeys = new(StringComparer.Ordinal)
    {
        "customerphone",
        "customername",
        "deliveryaddress",
        "deliverynote",
    };

    /// <summary>PII carried by external orders: guest contact details,
    /// guest-typed free text and the raw order bodies.</summary>
    private static readonly HashSet<string> ExternalOrderPersonalKeys = new(StringComparer.Ordinal)
    {
        "rawbody", "customername", "customerphonemasked", "customerphone",
        "comment", "itemsjson", "pricejson", "deliveryaddress",
    };

    /// <summary>Credential fields that never belong on any realtime group
    /// regardless of aggregate - redacted on every path so a password hash,
    /// token hash, or secret hash cannot leak to group subscribers.</summary>
    private static readonly HashSet<string> SecretKeys = new(StringComparer.Ordinal)
    {
        "pinhash", "passwordhash", "tokenhash", "secrethash",
    };

    /// <summary>
    /// Guest identity and free-text notes removed from reservation and
    /// waitlist payloads.
    /// </summary>
    private static readonly HashSet<string> GuestPersonalKeys = new(StringComparer.Ordinal)
    {
        "customerphone", "customername", "note",
    };

    /// <summary>Aggregate types whose outbox payload carries PII and must be
    /// redacted on the SignalR broadcast path.</summary>
    public const string SalesAggregate = "sales";
    public const string ReservationsAggregate = "reservations";
    /// <summary>
    /// Waitlist entries share the guest key set with reservations.
    /// </summary>
    public const string WaitlistAggregate = "waitlist_entries";
    public const string ExternalOrdersAggregate = "external_orders";

    /// <summary>
    /// Returns an envelope whose <see cref="RealtimeEnvelope.PayloadJson"/>
    /// has every personal field removed when the aggregate has a declared
    /// key set, and every credential-like key removed in any case;
    /// otherwise returns the envelope unchanged. The caller's envelope is not
    /// mutated — callers get a fresh record copy bearing the stripped payload.
    /// </summary>
    public static RealtimeEnvelope ForBroadcast(RealtimeEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        var personal = KeysFor(envelope.AggregateType);
        if (personal is null)
        {
            // Unknown aggregate: no personal key set to apply, but still strip
            // a credential-shaped key if one appears in its payload. The parse
            // is skipped entirely when no hash-like key name is present.
            if (envelope.PayloadJson is null
                || envelope.PayloadJson.IndexOf("hash", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // This shortcut is only correct while every SecretKeys entry contains "hash"; a
                // credential key without it would skip redaction here.
                return envelope;
            }

            // Using SecretKeys as the personal set means only credential keys are removed for an
            // unknown aggregate.
            personal = SecretKeys;
        }

        var redacted = RedactPayload(envelope.PayloadJson, personal);
        // The same reference means nothing was removed, so the original envelope is returned
        // without a copy; the "{}" fallback is a new string and always yields a copy.
        return ReferenceEquals(redacted, envelope.PayloadJson)
            ? envelope
            : envelope with { PayloadJson = redacted };
    }

    /// <summary>
    /// Always applies the sales key set plus credential keys, whatever aggregate the payload came
    /// from.
    /// </summary>
    public static string RedactPayload(string? payloadJson)
        => RedactPayload(payloadJson, SalesPersonalKeys);

    private static HashSet<string>? KeysFor(string aggregateType)
    {
        // Aggregate names match ignoring case, so "Sales" and "SALES" both get the sales key set.
        if (string.Equals(aggregateType, SalesAggregate, StringComparison.OrdinalIgnoreCase))
        {
            return SalesPersonalKeys;
        }

        if (string.Equals(aggregateType, ReservationsAggregate, StringComparison.OrdinalIgnoreCase)
            || string.Equals(aggregateType, WaitlistAggregate, StringComparison.OrdinalIgnoreCase))
        {
            return GuestPersonalKeys;
        }

        if (string.Equals(aggregateType, ExternalOrdersAggregate, StringComparison.OrdinalIgnoreCase))
        {
            return ExternalOrderPersonalKeys;
        }

        return null;
    }

    private static string RedactPayload(string? payloadJson, HashSet<string> personalKeys)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            // Null, empty and whitespace-only payloads pass through unchanged, so null can come
            // back.
            return payloadJson!;
        }

        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(payloadJson);
        }
        catch (JsonException)
        {
            // Non-JSON payload: drop the whole payload rather than risk
            // echoing unparseable content that might embed PII outside our
            // key model.
            return "{}";
        }

        // Arrays and scalar roots are returned unchanged; only a top-level object is inspected.
        if (parsed is not JsonObject obj)
        {
            return payloadJson;
        }

        // Keys are collected into a list first because removing from a JsonObject while
        // enumerating it throws.
        var toRemove = obj
            .Select(kv => kv.Key)
            .Where(key =>
            {
                var normalized = Normalize(key);
                return personalKeys.Contains(normalized) || SecretKeys.Contains(normalized);
            })
            .ToList();
        if (toRemove.Count == 0)
        {
            return payloadJson;
        }

        foreach (var key in toRemove)
        {
            obj.Remove(key);
        }

        // The output is compact, re-serialized JSON, so the input's whitespace and formatting are
        // not kept.
        return obj.ToJsonString();
    }

    /// <summary>
    /// Case-fold and strip underscores so <c>CustomerPhone</c>,
    /// <c>customer_phone</c>, and <c>customerphone</c> all match the same
    /// key set entry. Only top-level keys are checked; nested objects are
    /// left as-is.
    /// </summary>
    private static string Normalize(string key)
        => key.Replace("_", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
}
