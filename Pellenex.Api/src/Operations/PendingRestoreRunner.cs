/*
 * Applies a queued database restore once, so an interrupted attempt is never repeated. RunAsync
 * first checks the owners of the state directory and record files with the injected predicate. It
 * then reports any leftover running record as a failed, interrupted attempt. Next it reads the
 * pending record and moves it to the running path to reserve it, validates the record and hands
 * the backup file to the restore tool. Every reported outcome goes through Finish, which stamps
 * and tries to persist a RestoreResult through the store. The finally block and
 * IsExpectedBackupPath together make sure only the upload file derived from the restore id is ever
 * deleted.
 */
using System.IO;
using Pellenex.Api.Bootstrap;
using Pellenex.Application.Abstractions;
using Pellenex.Infrastructure.Updates;
using Microsoft.Extensions.Logging;

namespace Pellenex.Api.Operations;

/// <summary>
/// Bekleyen <see cref="PendingRestore"/> uygulayıcı: kaydı <c>running.json</c> olarak rezerve eder,
/// geri yüklemeyi çalıştırır (<b>tek işlemde, geri-alınır</b>:
/// başarısızlıkta ya tam öncesi ya tam sonrası), sonucu yazar, geçici dosyaları siler.
/// </summary>
public sealed class PendingRestoreRunner
{
    private RestoreStateStore _store;
    private IPgRestoreTool _tool;
    private IClock _clock;
    private ILogger _logger;
    /// <summary>
    /// Decides whether a path's owner is acceptable; it is injectable, and
    /// UpdateDirectorySecurity.IsOwnerTrusted is used when none is given.
    /// </summary>
    private readonly Func<string, bool> _ownerTrusted;

    public PendingRestoreRunner(
        RestoreStateStore store,
        IPgRestoreTool tool,
        IClock clock,
        ILogger logger,
        Func<string, bool>? isOwnerTrusted = null)
    {
        _store = store;
        _tool = tool;
        _clock = clock;
        _logger = logger;
        _ownerTrusted = isOwnerTrusted ?? UpdateDirectorySecurity.IsOwnerTrusted;
    }

    /// <summary>
    /// Kayıttaki yedek yolunun geri yükleme klasöründeki beklenen yükleme dosyası (yuklenen-*.dump) olduğunu doğrular; böylece kayıt başka dosyaları silme/okuma hedefi yapamaz.
    /// </summary>
    internal static bool IsExpectedBackupPath(RestoreStateStore store, PendingRestore p)
    {
        // Any exception, such as GetFullPath rejecting a malformed path, turns into false, so a
        // broken record is rejected rather than thrown.
        try
        {
            if (string.IsNullOrWhiteSpace(p.RestoreId) || string.IsNullOrWhiteSpace(p.BackupFile))
            {
                return false;
            }

            // Ids with invalid file-name characters or "..", such as "../x", are refused before
            // UploadPath can build a path outside the store directory from them.
            if (p.RestoreId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || p.RestoreId.Contains(".."))
            {
                return false;
            }

            // Both sides are normalized so equivalent spellings match; for id "abc", a BackupFile
            // like "dir/./yuklenen-abc.dump" resolves to the same full path. The comparison
            // ignores case only on Windows.
            string expected = Path.GetFullPath(store.UploadPath(p.RestoreId));
            string actual = Path.GetFullPath(p.BackupFile);
            return string.Equals(expected, actual, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<RestoreResult?> RunAsync(string? connectionString, CancellationToken ct)
    {
        try
        {
            // Okumadan önce güven kontrolü: klasörün ya da kayıt dosyalarının sahibi güvenilir değilse reddet.
            if (File.Exists(_store.RunningPath) || File.Exists(_store.PendingPath))
            {
                // The check runs before any record is read; on failure both records are deleted
                // and a Failed result with no restore id is written.
                if (!_ownerTrusted(_store.Directory)
                    || (File.Exists(_store.RunningPath) && !_ownerTrusted(_store.RunningPath))
                    || (File.Exists(_store.PendingPath) && !_ownerTrusted(_store.PendingPath)))
                {
                    _logger.LogError("Geri yükleme klasörü/dosyası güvenilir değil (sahip SYSTEM/Administrators değil); reddedildi, hiçbir şey yüklenmedi ya da silinmedi.");
                    TryDelete(_store.RunningPath);
                    TryDelete(_store.PendingPath);
                    return Finish(null, "Failed", "Geri yükleme kaydı güvenilir değil (dosya sahibi SYSTEM/Administrators değil); reddedildi, veritabanına dokunulmadı.");
                }
            }

            // Bir önceki denemede yarıda kalmış olabilir; asla tekrar denenmez.

            if (File.Exists(_store.RunningPath))
            {
                // ReadRunning returns null for unreadable JSON or IO errors, so the failure may be
                // recorded without a restore id.
                PendingRestore? stale = _store.ReadRunning();
                _logger.LogError("Önceki geri yükleme yarıda kalmış (servis işlem sırasında durdu); tekrar denenmeyecek.");
                RestoreResult failed = Finish(stale, "Failed", "Önceki geri yükleme yarıda kaldı (servis işlem sırasında durdu). Yükleme tek işlemde yapıldığı için veritabanı ya tamamen eski ya tamamen yeni haldedir; verileri kontrol edin.");
                TryDelete(_store.RunningPath);
                // The stale upload file is deleted only when its path validates, so an altered
                // record cannot make this delete some other file.
                if (stale is not null && IsExpectedBackupPath(_store, stale))
                {
                    TryDelete(stale.BackupFile);
                }

                // When a new pending record also exists, control falls through and processes it in
                // the same call; otherwise the stale failure is the result.
                if (!File.Exists(_store.PendingPath))
                {
                    return failed;
                }
            }

            if (!File.Exists(_store.PendingPath))
            {
                return null;
            }

            PendingRestore? pending;
            try
            {
                // JSON, IO and access errors delete the unreadable record and report Failed; any
                // other exception reaches the outer catch, which returns null.
                pending = _store.ReadPending();
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
            {
                _logger.LogError(ex, "Bekleyen geri yükleme kaydı okunamadı; kayıt siliniyor.");
                TryDelete(_store.PendingPath);
                return Finish(null, "Failed", "Bekleyen geri yükleme kaydı okunamadı; veritabanına dokunulmadı.");
            }

            // A record whose JSON is literally null deserializes to null and is treated as nothing
            // to do.
            if (pending is null)
            {
                return null;
            }

            // Kaydı running.json olarak rezerve et.
            File.Move(_store.PendingPath, _store.RunningPath, overwrite: true);

            _logger.LogWarning("Bekleyen geri yükleme uygulanıyor: {RestoreId} (isteyen {User}, yedek seviyesi V{Level:D4})", pending.RestoreId, pending.RequestedByName ?? pending.RequestedByUserId ?? "bilinmiyor", pending.BackupLevel);

            try
            {
                // Validation happens after the reservation, so a rejected record is still removed
                // by the finally block.
                if (!IsExpectedBackupPath(_store, pending))
                {
                    _logger.LogError("Geri yükleme kaydındaki yedek yolu beklenen yükleme dosyası değil; reddedildi: {RestoreId}", pending.RestoreId);
                    return Finish(pending, "Failed", "Yedek dosyası yolu geçersiz (yalnız geri yükleme klasöründeki yüklenen dosya kabul edilir); veritabanına dokunulmadı.");
                }

                if (!File.Exists(pending.BackupFile))
                {
                    return Finish(pending, "Failed", "Yüklenen yedek dosyası bulunamadı; veritabanına dokunulmadı.");
                }

                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    return Finish(pending, "Failed", "Veritabanı bağlantısı yapılandırılmamış; veritabanına dokunulmadı.");
                }

                // Cancellation is excluded from the inner catch, so it passes through finally to
                // the outer catch and returns null without writing a result.
                var result = await _tool.RestoreAsync(pending.BackupFile, connectionString, ct).ConfigureAwait(false);
                if (result.Ok)
                {
                    _logger.LogWarning("Geri yükleme tamamlandı: {RestoreId}", pending.RestoreId);
                    return Finish(pending, "Succeeded", "Yedek geri yüklendi.");
                }

                // Only the last 300 characters of stderr are kept and sanitized; Trim drops the
                // trailing space when that tail is empty.
                string tail = MigrationErrorSummary.Sanitize(Tail(result.StdErr));
                _logger.LogError("Geri yükleme başarısız (çıkış {Code}): {Err}", result.ExitCode, tail);
                return Finish(pending, "Failed", ("Geri yükleme başarısız; işlem geri alındı, eski veriler korundu. " + tail).Trim());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Geri yükleme sırasında hata: {RestoreId}", pending.RestoreId);
                return Finish(pending, "Failed", "Geri yükleme sırasında hata; işlem geri alındı. " + MigrationErrorSummary.Sanitize(ex.Message));
            }
            finally
            {
                // Runs after every inner outcome, including early rejections, so the running
                // record never outlives the call; the upload file is kept when its path fails
                // validation.
                TryDelete(_store.RunningPath);
                if (IsExpectedBackupPath(_store, pending))
                {
                    TryDelete(pending.BackupFile);
                }
            }
        }
        catch (Exception ex)
        {
            // Unexpected failures, including a failed Move or cancellation, remove both records
            // and return null without writing a result.
            _logger.LogError(ex, "Bekleyen geri yükleme işlenemedi.");
            TryDelete(_store.PendingPath);
            TryDelete(_store.RunningPath);
            return null;
        }
    }

    /// <summary>
    /// The result carries the clock's current UTC time and the record's safety backup path. A
    /// failed write is only logged, and the result is still returned so the caller sees the
    /// outcome.
    /// </summary>
    private RestoreResult Finish(PendingRestore? pending, string state, string message)
    {
        var result = new RestoreResult(state, pending?.RestoreId, message, _clock.UtcNow, pending?.SafetyBackupFile);
        try
        {
            _store.WriteResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Geri yükleme sonuç dosyası yazılamadı.");
        }

        return result;
    }

    /// <summary>
    /// A 1000-character stderr yields its last 300 characters, trimmed; shorter strings are only
    /// trimmed.
    /// </summary>
    private static string Tail(string s) => s.Length > 300 ? s[^300..].Trim() : s.Trim();

    /// <summary>
    /// Null, empty or missing paths are skipped, and delete errors are swallowed so cleanup never
    /// masks the outcome being reported.
    /// </summary>
    private static void TryDelete(string? file)
    {
        try
        {
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                File.Delete(file);
            }
        }
        catch
        {
            // temizlik en iyi çaba ile yapılır
        }
    }
}
