using Pellenex.Application.Abstractions.Printing;
using Pellenex.Domain.Printing;

namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Başarısızlığın <b>içeriğine</b> göre iş durumu atar (bkz. <see cref="PrinterTransportException"/>).
/// <para>
/// • Baytlar yazılmış olabilirse iş şüpheli (Uncertain) işaretlenir — çift fiş riski nedeniyle
///   otomatik tekrar yapılmaz.
/// • Bağlantı kesin kurulamadıysa, deneme hakkı kaldıkça iş üstel geri çekilmeyle kuyruğa döner;
///   hak bitince Failed olur.
/// </para>
/// </summary>
public static class PrintJobFailurePolicy
{
    public static void Apply(
        PrintJob job,
        PrinterTransportException exception,
        int maxAttempts,
        DateTime nowUtc)
    {
        job.LastError = exception.Message;

        // This check comes before the attempt limit, so a job that may already have printed is
        // never marked Failed.
        if (exception.BytesMayHaveBeenWritten)
        {
            job.Status = "Uncertain";
            return;
        }

        // A maxAttempts of zero or below counts as 1, so a job with AttemptCount 1 fails.
        if (job.AttemptCount >= Math.Max(1, maxAttempts))
        {
            job.Status = "Failed";
            return;
        }

        job.Status = "Queued";
        // Üstel geri çekilme: 2/4/8/16 sn.
        var delaySeconds = 2d * Math.Pow(2d, Math.Clamp(job.AttemptCount - 1, 0, 3));
        job.NextAttemptAtUtc = nowUtc.AddSeconds(delaySeconds);
    }
}
