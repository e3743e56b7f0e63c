using Pellenex.Application.Abstractions.Printing;
using Pellenex.Domain.Printing;

namespace Pellenex.Application.Services.Printing;

/// <param name="Transitions">Yazıcı sağlık durumu geçişleri — çağıran bildirim yayınlar.</param>
/// <param name="Redirected">İş fallback yazıcıya yönlendirildi — yönlendirmenin bildirimi.</param>
public sealed record PrintDispatchResult(
    IReadOnlyList<PrinterHealthTransition> Transitions,
    bool Redirected);

/// <summary>
/// Bir yazdırma işini gönderir; retry/failover politikası tek yerde yaşar.
///  1. Başarısızlığın <b>içeriği</b> sınıflanır (<see cref="PrinterTransportException"/>);
///  2. Yazıcı <b>sağlık durumu</b> güncellenir;
///  3. Şüpheli gönderimde fallback'e <b>yönlendirilmez</b>.
/// </summary>
public sealed class PrintJobDispatcher
{
    private readonly IReceiptTransportFactory _transports;
    private readonly PrinterHealthRegistry _health;

    public PrintJobDispatcher(IReceiptTransportFactory transports, PrinterHealthRegistry health)
    {
        _transports = transports;
        _health = health;
    }

    /// <summary>
    /// Bir işi (atanmış yazıcı, gerekirse fallback) göndermeyi dener.
    /// Transport dışı hata yutulur ve iş şüpheli (Uncertain) işaretlenir; kasıtlı iptal
    /// yeniden fırlatılır. Böylece kuyruk tek bir işte tıkanmaz.
    /// </summary>
    public async Task<PrintDispatchResult> DispatchAsync(
        PrintJob job,
        Printer? assigned,
        Printer? fallback,
        PrintDispatchSettings settings,
        DateTime nowUtc,
        CancellationToken ct = default)
    {
        var transitions = new List<PrinterHealthTransition>();

        // Atanmış yazıcı artık yok — iş tamamlanamayacak.
        if (assigned is null)
        {
            // No send is attempted and no health is recorded, so the result always carries an
            // empty transition list.
            job.Status = "NoPrinter";
            job.LastError = "Yazıcı tanımı bulunamadı.";
            return new PrintDispatchResult(transitions, false);
        }

        // A job that already has FallbackFromPrinterId set is never redirected here, and
        // redirection also needs the job kind and the fallback to pass PrinterFailoverPolicy.
        var canRedirect = !job.FallbackFromPrinterId.HasValue
                          && PrinterFailoverPolicy.CanFailover(job.Kind)
                          && PrinterFailoverPolicy.IsUsableFallback(assigned, fallback);

        var target = assigned;
        var redirected = false;

        // Atanmış yazıcı zaten bayraklı ise, hatayı beklemeden fallback'e geç.
        if (canRedirect && _health.IsDown(assigned!.Id))
        {
            PrinterFailoverPolicy.Redirect(job, assigned, fallback);
            target = fallback!;
            redirected = true;
            canRedirect = false; // bir kez — fallback'ten de aynı iş geri dönmez
        }

        try
        {
            await _transports.Create(target.Transport, target.Target, target.Port)
                .SendAsync(job.Payload, ct).ConfigureAwait(false);

            job.Status = "Sent";
            job.SentAtUtc = nowUtc;
            job.LastError = null;

            // Success is recorded against target, which is the fallback when the job was
            // redirected before sending.
            Add(transitions, _health.RecordSuccess(target, nowUtc));
        }
        catch (PrinterTransportException ex)
        {
            // Bağlantı kurulamadı: o anki hedefin (atanmış veya zaten fallback olan) sağlığı
            // etkilenir. Şüpheli gönderim sağlık haberi taşımaz.
            if (!ex.BytesMayHaveBeenWritten)
                Add(transitions, _health.RecordConnectFailure(target, ex.Message,
                    settings.FailoverAfterConnectFailures, nowUtc));

            // Yönlendirme yalnızca bayt gönderilmediği kesinse ve atanmış yazıcı artık
            // bayraklıysa yapılır.
            if (canRedirect && !ex.BytesMayHaveBeenWritten && _health.IsDown(assigned!.Id))
            {
                // The assigned printer was just flagged by this failure, so the job moves on the
                // same call instead of waiting for the next one.
                PrinterFailoverPolicy.Redirect(job, assigned, fallback!);
                // Yönlendirilen iş hemen yeniden denensin: Queued, bekleme yok, deneme sayacı
                // sıfır — yönlendirmeyi sistem yaptı.
                job.Status = "Queued";
                job.NextAttemptAtUtc = nowUtc;
                job.AttemptCount = 0;
                job.LastError = ex.Message;
                redirected = true;
                // Returning here skips PrintJobFailurePolicy.Apply, so a redirected job never
                // becomes Failed or gets a backoff delay for this failure.
                return new PrintDispatchResult(transitions, redirected);
            }

            // A possibly written send always reaches this call, even when a redirect was possible,
            // so it is marked Uncertain and not retried.
            PrintJobFailurePolicy.Apply(job, ex, settings.MaxAttempts, nowUtc);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Kasıtlı durdurma ≠ başarısızlık — istisna yutulmaz.
            throw;
        }
        catch (Exception ex)
        {
            // Transport dışı hata — kağıdın gidip gitmediği bilinmiyor, körlemesine
            // yeniden denemek güvenli değil.
            job.Status = "Uncertain";
            // An OperationCanceledException thrown while ct was not cancelled is also caught here
            // and ends up as Uncertain.
            job.LastError = ex.Message;
        }

        // Redirected is true here only when the redirect happened before sending.
        return new PrintDispatchResult(transitions, redirected);
    }

    /// <summary>
    /// Registry calls may return null, and only non-null transitions are passed back to the caller.
    /// </summary>
    private static void Add(List<PrinterHealthTransition> list, PrinterHealthTransition? t)
    {
        if (t is not null)
            list.Add(t);
    }
}
