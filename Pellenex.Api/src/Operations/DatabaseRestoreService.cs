/*
 * Accepts an uploaded database backup from an admin request, checks it and records it as a pending
 * restore that is applied on the next startup, then asks for a service restart. Requests are
 * refused up front on a server with more than one tenant or a non-Single sync role. A static
 * semaphore then lets only one request through at a time. Inside it the order is: refuse if a
 * restore is already pending, stream the upload to disk, list it with the restore tool, check its
 * schema version, take a safety backup, and finally write the pending record. Any failure after
 * the upload starts deletes the uploaded file.
 */
using System.Security.Claims;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Sync;
using Pellenex.Application.Abstractions.Tenancy;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Operations;

/// <summary>
/// Yükleme + doğrulama burada biter; gerçek geri yükleme bir sonraki açılışta
/// yapılır (bkz. <see cref="RestoreEndpoints.ApplyPendingRestoreAsync"/>).
/// </summary>
public sealed class DatabaseRestoreService
{
    // Aynı anda tek geri yükleme isteği işlenir.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly IOptions<BackupOptions> _options;
    private readonly IPgRestoreTool _tool;
    private readonly IDatabaseBackupService _backup;
    private readonly IServiceRestarter _restarter;
    private readonly ITenantRegistry _registry;
    private readonly IClock _clock;
    private readonly ILogger<DatabaseRestoreService> _logger;

    public DatabaseRestoreService(
        IOptions<BackupOptions> options,
        IPgRestoreTool tool,
        IDatabaseBackupService backup,
        IServiceRestarter restarter,
        ITenantRegistry registry,
        IClock clock,
        ILogger<DatabaseRestoreService> logger)
    {
        _options = options;
        _tool = tool;
        _backup = backup;
        _restarter = restarter;
        _registry = registry;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Refusals come back as failure results; other exceptions propagate to the caller after the
    /// finally blocks have deleted the upload and released the gate.
    /// </summary>
    public async Task<Result<RestoreAccepted>> StartAsync(HttpRequest request, ClaimsPrincipal user, CancellationToken ct)
    {
        // Çok-işletmeli sunucunun birden çok veritabanı vardır; yalnız birini geri
        // yüklemek öbürlerini eski hâlinde bırakır.
        if (_registry.All.Count > 1)
        {
            return Result.Failure<RestoreAccepted>(
                Error.Unprocessable("Çok işletmeli (çok-tenant) sunucuda geri yükleme bu ekrandan yapılamaz."));
        }

        // Eşitleme açık sunucuda geri yükleme kurulum aracıyla yapılmalı.
        if ((request.HttpContext.RequestServices.GetService<ISyncNodeInfo>()?.Role ?? SyncNodeRole.Single)
            != SyncNodeRole.Single)
        {
            // A missing ISyncNodeInfo registration counts as Single, so only a registered
            // non-Single role is refused here.
            return Result.Failure<RestoreAccepted>(
                Error.Unprocessable("Merkez-şube eşitlemesi açık sunucuda geri yükleme bu ekrandan yapılamaz. Kurulum aracındaki geri yükleme (restore.ps1) kullanılmalı; eşitleme kurtarma adımını o yapar."));
        }

        // A zero timeout makes the wait return false at once when another request holds the gate,
        // so a concurrent request gets a Conflict instead of queueing. Gate is static, so it is
        // shared by every scoped instance of this service.
        if (!await Gate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return Result.Failure<RestoreAccepted>(Error.Conflict("Başka bir geri yükleme isteği işleniyor."));
        }

        try
        {
        BackupOptions options = _options.Value;
        var store = new RestoreStateStore(options.ResolveRestoreDir());

        // A restore already waiting for the next startup blocks a second one, and checking before
        // any upload leaves the first pending record intact.
        if (store.HasPending)
        {
            return Result.Failure<RestoreAccepted>(
                Error.Conflict("Bekleyen bir geri yükleme var; servis yeniden başlatıldığında uygulanacak."));
        }

        Directory.CreateDirectory(store.Directory);
        // Format "N" gives 32 hex digits without hyphens; the same id is passed to UploadPath and
        // stored in the pending record.
        string restoreId = Guid.NewGuid().ToString("N");
        string upload = store.UploadPath(restoreId);

        // Bekleyen geri yükleme yazılamazsa yüklenen dosya silinir.
        bool keep = false;
        string safetyBackupFile;
        bool restarted;
        string message;
        try
        {
            // Kayıt sırasında oluşan IO hatası hata sayfasına düşmesin, derli toplu mesajla dönsün.
            Result<long> size;
            try
            {
                // The limit is in megabytes with a floor of one: a MaxRestoreUploadMb of 0 or less
                // gives 1 MB (1,048,576 bytes), and 200 gives 209,715,200 bytes.
                size = await MultipartUpload
                    .SaveFileAsync(request, "file", upload, Math.Max(1, options.MaxRestoreUploadMb) * 1024L * 1024L, ct)
                    .ConfigureAwait(false);
            }
            catch (IOException io) when (!ct.IsCancellationRequested)
            {
                // Only I/O errors not caused by cancellation become a readable failure; on a
                // cancelled request the exception propagates.
                _logger.LogError(io, "Yüklenen yedek kaydedilemedi.");
                return Result.Failure<RestoreAccepted>(
                    Error.Unprocessable("Yedek dosyası kaydedilemedi: " + io.Message));
            }
            if (size.IsFailure)
            {
                return Result.Failure<RestoreAccepted>(size.Error);
            }

            // İki ayrı okuma: `--list` dosyanın veritabanı arşivi olduğunu doğrular,
            // ikincisi yedeğin şema sürümünü okur.
            PgToolResult listing = await _tool.ListAsync(upload, ct).ConfigureAwait(false);
            // A failed listing is taken to mean the file is not a restorable archive; the exit
            // code is logged but not returned to the caller.
            if (!listing.Ok)
            {
                _logger.LogWarning("Yüklenen dosya pg_restore --list ile okunamadı (çıkış {Code}).", listing.ExitCode);
                return Result.Failure<RestoreAccepted>(
                    Error.Unprocessable("Dosya okunamadı: geçerli bir Pellenex yedeği (pg_dump arşivi) değil."));
            }

            PgToolResult dataOnly = await _tool.ReadSchemaVersionsAsync(upload, ct).ConfigureAwait(false);
            // When the version read fails, info is built with false and level 0, and the decision
            // is left to Evaluate instead of failing here.
            BackupSchemaInfo info = dataOnly.Ok
                ? BackupSchemaGate.Parse(dataOnly.StdOut)
                : new BackupSchemaInfo(false, 0);

            // Yedeğin şema sürümü, uygulamadaki migration düzeyine göre denetlenir.
            Error? blocked = BackupSchemaGate.Evaluate(info, MigrationLevelProbe.EmbeddedLevel());
            // A non-null error means the backup's version is refused against the level built into
            // this application; it is returned unchanged.
            if (blocked is not null)
            {
                _logger.LogWarning("Geri yükleme sürüm kapısında reddedildi: {Message}", blocked.Message);
                return Result.Failure<RestoreAccepted>(blocked);
            }

            // Mevcut veriyi ezen bir işlemden önce içinden dönülebilir bir kopya.
            Result<string> safety = await _backup.CreateSafetyBackupAsync(ct).ConfigureAwait(false);
            if (safety.IsFailure)
            {
                return Result.Failure<RestoreAccepted>(Error.Unprocessable(
                    "Güvenlik yedeği alınamadı; geri yükleme iptal edildi. " + safety.Error.Message));
            }

            // The safety backup path is kept for the pending record, while the response exposes
            // only its file name.
            safetyBackupFile = safety.Value;
            // The requester id comes from the sub claim, falling back to NameIdentifier; the id
            // and the name may both be null and are stored that way.
            string? requestedByUserId = user.FindFirst("sub")?.Value
                ?? user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            string? requestedByName = user.FindFirst("name")?.Value ?? user.Identity?.Name;

            store.WritePending(new PendingRestore(
                restoreId,
                upload,
                safetyBackupFile,
                requestedByUserId,
                requestedByName,
                _clock.UtcNow,
                info.Level));
            // Set only after WritePending returns, so an exception while writing the record still
            // deletes the upload in the finally below; the safety backup file is not removed in
            // either case.
            keep = true;

            _logger.LogWarning(
                "Geri yükleme istendi: {RestoreId}, kullanıcı {User}, yedek V{Level:D4}, güvenlik yedeği {Safety}",
                restoreId, requestedByName ?? requestedByUserId ?? "bilinmiyor", info.Level,
                Path.GetFileName(safetyBackupFile));
        }
        finally
        {
            // Runs on every early return and every exception in the block above.
            if (!keep) TryDelete(upload);
        }

        // Yeniden başlatma planlanamazsa kullanıcıya servisi elle başlatması söylenir.
        restarted = _restarter.TryScheduleRestart();
        // The restart is attempted only after the upload has been kept, so a failed restart still
        // leaves the pending record to be applied whenever the service next starts; restarted and
        // message tell the caller which case occurred.
        message = restarted
            ? "Geri yükleme hazır; servis birkaç saniye içinde yeniden başlatılıp yedek uygulanacak."
            : "Geri yükleme hazır; uygulanması için API servisini elle yeniden başlatın.";

        return Result.Success(new RestoreAccepted(restoreId, Path.GetFileName(safetyBackupFile), restarted, message));
        }
        finally
        {
            // Released in finally so every path past a successful wait frees the gate; the tenant
            // and sync refusals return before the wait and must not release it.
            Gate.Release();
        }
    }

    /// <summary>
    /// Best-effort removal: a missing file is skipped and any exception is swallowed, so cleanup
    /// never replaces the result or exception already on its way out.
    /// </summary>
    private static void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file)) File.Delete(file);
        }
        catch
        {
            // Geçici dosya; silinemezse yok sayılır.
        }
    }
}
