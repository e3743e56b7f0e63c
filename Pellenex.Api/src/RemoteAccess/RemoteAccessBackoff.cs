namespace Pellenex.Api.RemoteAccess;

/// <summary>cloudflared yeniden başlatma backoff'u.</summary>
public static class RemoteAccessBackoff
{
    /// <summary>Bir sonraki bekleme: iki katına çıkar ve [min, max] aralığında kalır; yapılandırma hatalı olsa da
    /// sıfır ya da negatif aralık üretilmez.</summary>
    public static TimeSpan Next(TimeSpan current, RemoteAccessOptions o)
    {
        // Example with 5 and 300: 0→5, 5→10, 160→300, 300→300. A configured minimum of 0 becomes 1
        // second.
        var min = TimeSpan.FromSeconds(Math.Max(1, o.MinBackoffSeconds));
        var max = TimeSpan.FromSeconds(Math.Max(o.MinBackoffSeconds, o.MaxBackoffSeconds));
        if (current < min) return min;
        var doubled = TimeSpan.FromTicks(Math.Min(current.Ticks * 2, max.Ticks));
        return doubled < min ? min : doubled;
    }
}
