using System.Text.Json;

namespace Pellenex.Integrations.Platform;

/// <summary>Senkronize edilen şube; <see cref="Settings"/> kanalın kendi ayar nesnesidir.</summary>
public sealed record ChannelBranch(Guid BranchId, object Settings);

/// <summary>Şube seçenekleri: varsayılan hazırlık süresi (dk) ve kendi kuryesi.</summary>
public sealed record ChannelBranchOptions(int PrepMinutes, bool OwnCourier);

/// <summary>Ret sebebi: kod, Türkçe etiket ve geçerli olduğu sipariş tipleri.</summary>
public sealed record RejectReason(string Code, string Label, IReadOnlyList<string> OrderTypes, bool TestOnly = false, bool OwnCourierOnly = false);

/// <summary>Platforma gönderilen komutun sonucu.</summary>
public sealed record CommandSendResult(CommandOutcome Outcome, string? Error);

/// <summary>Gönderilmiş komutun yoklama sonucu.</summary>
public sealed record CommandPollResult(PollOutcome Outcome, string? Error);

/// <summary>Normalize sipariş kalemi; <see cref="PaidPrice"/> satır toplamıdır.</summary>
public sealed record PlatformOrderLine(string Name, decimal Quantity, decimal PaidPrice, string? RemoteCode, string? Comment, IReadOnlyList<string> Toppings);

/// <summary>Ürün müsaitlik komutunun gövdesi: <c>{ remoteId, available }</c>.</summary>
public static class PlatformAvailability
{
    public static string BuildRequest(string remoteId, bool available) => JsonSerializer.Serialize(new { remoteId, available });

    /// <summary>Çözülemeyen gövde boş remoteId verir.</summary>
    public static (string RemoteId, bool Available) Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return ("", false);
            var id = r.TryGetProperty("remoteId", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString()! : "";
            return (id, r.TryGetProperty("available", out var a) && a.ValueKind == JsonValueKind.True);
        }
        catch (JsonException) { return ("", false); }
    }
}
