/*
 * Keeps restore state as JSON files in one directory: the pending record, the running record and
 * the last result, each at a fixed name under Directory. UploadPath derives the upload dump name
 * from a restore id. Writes serialize to a ".tmp" sibling and then move it over the target, so the
 * target never holds a half-written serialization. Status reports Pending while either record file
 * exists, otherwise the last result, or None when there is none. The read methods differ in which
 * exceptions they swallow and which they leave to the caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pellenex.Api.Operations;

/// <summary>
/// Bekleyen/çalışan/son sonuç geri-yükleme dosyalarının deposu (atomik yazma: .tmp + taşı).
/// </summary>
public sealed class RestoreStateStore
{
    public const string PendingFileName = "pending.json";
    public const string RunningFileName = "running.json";
    public const string ResultFileName = "last-result.json";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public RestoreStateStore(string directory)
    {
        Directory = directory;
    }

    public string Directory { get; }

    public string PendingPath => Path.Combine(Directory, PendingFileName);

    public string RunningPath => Path.Combine(Directory, RunningFileName);

    public string ResultPath => Path.Combine(Directory, ResultFileName);

    /// <summary>
    /// A running record also counts, so an in-progress or interrupted restore still shows as
    /// Pending.
    /// </summary>
    public bool HasPending => File.Exists(PendingPath) || File.Exists(RunningPath);

    /// <summary>
    /// For id "abc" this gives Directory/yuklenen-abc.dump; the id itself is not checked here.
    /// </summary>
    public string UploadPath(string restoreId) => Path.Combine(Directory, "yuklenen-" + restoreId + ".dump");

    public void WritePending(PendingRestore pending) => WriteAtomic(PendingPath, pending);

    /// <summary>
    /// Unlike ReadRunning and ReadResult, read and JSON errors propagate so the caller can decide
    /// to delete the record.
    /// </summary>
    public PendingRestore? ReadPending() => Read<PendingRestore>(PendingPath);

    /// <summary>
    /// Swallows JSON and IO errors and returns null, but lets access-denied errors propagate.
    /// </summary>
    public PendingRestore? ReadRunning()
    {
        try
        {
            return Read<PendingRestore>(RunningPath);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    public void WriteResult(RestoreResult result) => WriteAtomic(ResultPath, result);

    public RestoreResult? ReadResult()
    {
        try
        {
            return Read<RestoreResult>(ResultPath);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Yuvadaki geri-yükleme durumu — <c>None</c>, <c>Pending</c>, <c>Succeeded</c> veya <c>Failed</c>.</summary>
    public RestoreStatusResponse Status()
    {
        if (HasPending)
        {
            PendingRestore? pending = null;
            try
            {
                // An unreadable pending record is ignored here, and the running record is tried
                // instead.
                pending = ReadPending();
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // boru hattı bu kaydı servis başlangıcında okurken temizleyecek
            }

            // When neither record can be read, Pending is still reported, with a null restore id.
            pending ??= ReadRunning();
            return new RestoreStatusResponse("Pending", pending?.RestoreId, "Geri yükleme servis yeniden başlatıldığında uygulanacak.", null);
        }

        RestoreResult? result = ReadResult();
        return result is null
            ? new RestoreStatusResponse("None", null, null, null)
            : new RestoreStatusResponse(result.State, result.RestoreId, result.Message, result.CompletedAtUtc);
    }

    /// <summary>
    /// A missing file gives null, and so does a file containing the JSON literal null.
    /// </summary>
    private static T? Read<T>(string path) where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }

        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
    }

    private void WriteAtomic<T>(string path, T value)
    {
        // The directory is created on every write, so the first write works before the directory
        // exists.
        System.IO.Directory.CreateDirectory(Directory);
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        // Overwrite replaces any previous file at the target path.
        File.Move(temp, path, overwrite: true);
    }
}
