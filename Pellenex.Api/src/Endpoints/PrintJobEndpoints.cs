namespace Pellenex.Api.Endpoints;

/// <summary>Yeniden basma isteği: neden ve isteğe bağlı yedek yazıcı kullanımı.</summary>
public sealed record ReprintRequest(string Reason, bool? UseFallback = null);

/// <summary>Tekil iş çözüm kaydı.</summary>
public sealed record ResolvePrintJobRequest(string Outcome);

/// <summary>Toplu çözümleme: isteğe bağlı durum filtresi.</summary>
public sealed record ResolveAllPrintJobsRequest(string? Status);

/// <summary>Özet: duruma göre adetler.</summary>
public sealed record PrintJobSummaryResponse(IReadOnlyDictionary<string, int> Counts,
    IReadOnlyDictionary<string, int>? Alerts = null);

/// <summary>Toplu çözümleme sonucu.</summary>
public sealed record ResolveAllPrintJobsResponse(int Count);
