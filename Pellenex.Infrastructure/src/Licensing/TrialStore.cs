/*
 * Keeps a signed trial record in each slot (a ProgramData file and an HKLM registry value) and
 * evaluates it. ReadAll merges every verified record, taking the earliest start and the latest
 * last-seen time, and flags any slot that fails verification. Evaluate turns this into NotStarted,
 * Active or Expired, detects a rolled-back clock and writes the advanced last-seen time back to
 * every slot. Start goes through Evaluate and writes a new record only when no slot holds one.
 * Records are signed with a key derived from the machine code, so every call must pass the same
 * machineCode.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Pellenex.Infrastructure.Licensing;

/// <summary>
/// EndsUtc, Module and Reason are all null for a plain NotStarted result. Reason holds the
/// user-facing text for failures, expiry and the already-started note.
/// </summary>
internal sealed record TrialStatus(
    TrialState State,
    DateTime? EndsUtc,
    string? Module,
    string? Reason);

/// <summary>
/// Deneme süresi birden çok depoda tutulur ve her kayıt imzalanır:
/// - <b>%ProgramData% dosyası</b>,
/// - <b>HKLM kaydı</b> (Windows).
///
/// Kayıt: <c>v2|ilk|son|modül|imza</c>. <c>ilk</c> = ilk açılış (deneme bundan itibaren sayılır), <c>son</c> =
/// en son görülen an (geriye sarma tespiti). İmza = HMAC(anahtar, gövde); anahtar makine koduna bağlı olduğu
/// için kayıt bir makineden diğerine taşınamaz.
/// </summary>
internal sealed class TrialStore
{
    /// <summary>
    /// CreateDefault uses this 14-day value; the constructor accepts any duration.
    /// </summary>
    public static readonly TimeSpan DefaultDuration = TimeSpan.FromDays(14);
    /// <summary>
    /// The clock may be up to two hours behind the stored last-seen time before it counts as rolled
    /// back.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(2);

    private readonly IReadOnlyList<ITrialSlot> _slots;
    private readonly TimeSpan _duration;
    private readonly ILogger _logger;

    public TrialStore(IReadOnlyList<ITrialSlot> slots, TimeSpan duration, ILogger logger)
    {
        _slots = slots;
        _duration = duration;
        _logger = logger;
    }

    /// <summary>
    /// The cast truncates, so a 36-hour duration reports 1 day.
    /// </summary>
    public int DurationDays => (int)_duration.TotalDays;

    /// <summary>Varsayılan iki depolu mağaza (dosya + kayıt) ve 14 günlük deneme.</summary>
    public static TrialStore CreateDefault(ILogger logger)
        => new(
            new ITrialSlot[]
            {
                new FileTrialSlot(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Pellenex", "runtime.dat")),
                new RegistryTrialSlot(@"SOFTWARE\Pellenex\Runtime", "Seed"),
            },
            DefaultDuration,
            logger);

    /// <summary>Denemenin şu anki hali — başlatmaz; son görülen anı ileri taşır.</summary>
    public TrialStatus Evaluate(string machineCode, DateTime nowUtc)
    {
        var records = ReadAll(machineCode);
        // If no slot verified but at least one failed verification, the trial is Expired rather
        // than restartable. Missing or empty slots alone give NotStarted. An anomaly is ignored
        // when another slot verified.
        if (records.Record is null)
        {
            return records.Anomaly
                ? new TrialStatus(TrialState.Expired, null, null, "Deneme kaydı bozulmuş. Devam etmek için lisans aktive edin.")
                : new TrialStatus(TrialState.NotStarted, null, null, null);
        }

        var (first, last, module) = records.Record.Value;
        var ends = first + _duration;

        // Geri alınmış saat: gözlenen "en son an" (her depodan en ileri) şimdikinden belirgin ileride.
        var highWater = last;
        // Example: with last at 12:00, a time of 09:30 gives 11:30 < 12:00, so the result is
        // Expired. A time of 10:30 gives 12:30 and passes. This check runs before any write, so a
        // rolled-back time is never stored.
        if (nowUtc + ClockTolerance < highWater)
        {
            return new TrialStatus(TrialState.Expired, ends, module,
                "Sistem saati geri alınmış görünüyor. Devam etmek için lisans aktive edin.");
        }

        // Son görülen an, ileri gittiyse kalıcılaştırılır.
        var rewritten = Format(first, nowUtc > highWater ? nowUtc : highWater, module, machineCode);
        // The merged record is rewritten on every evaluation, even an expired one. This refills
        // empty or invalid slots and keeps first and module. Write failures are only logged, and
        // the count is ignored here.
        WriteAll(rewritten);

        // The end time comes from the earliest start. With first at day 0 00:00 and 14 days, the
        // trial is Expired from exactly day 14 00:00, because of the >= comparison.
        if (nowUtc >= ends)
        {
            return new TrialStatus(TrialState.Expired, ends, module,
                $"{DurationDays} günlük deneme süresi doldu. Devam etmek için lisans aktive edin.");
        }

        return new TrialStatus(TrialState.Active, ends, module, null);
    }

    /// <summary>
    /// Denemeyi verilen modül için başlatır; deneme zaten başlamışsa mevcut durumu döndürür.
    /// </summary>
    public TrialStatus Start(string machineCode, string module, DateTime nowUtc)
    {
        // An existing record is advanced and checked through Evaluate. Only NotStarted leads to a
        // new record, so an Expired or corrupted state is returned unchanged and cannot be
        // restarted here.
        var current = Evaluate(machineCode, nowUtc);
        if (current.State != TrialState.NotStarted)
        {
            // An Active trial keeps its stored end time and module, not the requested module, and
            // gets an explanatory Reason.
            return current.State == TrialState.Active
                ? current with { Reason = "Deneme bu cihazda zaten başlatılmış." }
                : current;
        }

        var written = WriteAll(Format(nowUtc, nowUtc, module, machineCode));
        // At least one accepted slot is enough. For example, off Windows the registry slot throws
        // and the file alone counts.
        if (written == 0)
        {
            return new TrialStatus(TrialState.NotStarted, null, null,
                "Deneme süresi başlatılamadı (kayıt yazılamadı).");
        }

        return new TrialStatus(TrialState.Active, nowUtc + _duration, module, null);
    }

    /// <summary>Bütün depolar — tek başına biri bile denemeyi başlatabilmiş sayılır (yalnız dosyayı silmek yetmez).</summary>
    private ((DateTime First, DateTime Last, string Module)? Record, bool Anomaly) ReadAll(string machineCode)
    {
        (DateTime First, DateTime Last, string Module)? record = null;
        var anomaly = false;

        // A slot that throws is logged and skipped without counting as an anomaly, and so is a
        // missing or blank value.
        foreach (var slot in _slots)
        {
            string? raw;
            try
            {
                raw = slot.Read();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Deneme kaydı okunamadı ({Slot}).", slot.Name);
                continue;
            }
            if (string.IsNullOrWhiteSpace(raw)) continue;

            // Whitespace is trimmed before verification because the signature covers the exact
            // body text.
            if (!TryParse(raw.Trim(), machineCode, out var first, out var last, out var mod))
            {
                _logger.LogWarning("Deneme kaydı doğrulanamadı ({Slot}).", slot.Name);
                // Okunamayan/elle değişmiş bir depo anomali olarak işaretlenir.
                anomaly = true;
                continue;
            }

            // The earliest first wins and brings its module along, and the latest last wins.
            // Example: a file with first on day 3 and last on day 5, plus a registry value with
            // first on day 1 and last on day 4, merge to first day 1 with the registry's module
            // and last day 5. On equal firsts, the module from the earlier slot stays.
            record = record is null
                ? (first, last, mod)
                : (first < record.Value.First ? first : record.Value.First,
                   last > record.Value.Last ? last : record.Value.Last,
                   first < record.Value.First ? mod : record.Value.Module);
        }

        return (record, anomaly);
    }

    /// <summary>Her depoya aynı ağırlıkta yaz; başarılı depo sayısını döndür (0: deneme başlatılamıyor).</summary>
    private int WriteAll(string record)
    {
        // Every slot is attempted even after a failure; the return value counts only the
        // successful writes.
        var ok = 0;
        foreach (var slot in _slots)
        {
            try
            {
                slot.Write(record);
                ok++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Deneme kaydı yazılamadı ({Slot}).", slot.Name);
            }
        }
        return ok;
    }

    private static string Format(DateTime firstUtc, DateTime lastUtc, string module, string machineCode)
    {
        // The ticks are written as invariant-culture digits, so the text does not depend on the
        // machine's culture.
        var body = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"v2|{firstUtc.Ticks}|{lastUtc.Ticks}|{module}");
        // The signature follows the final '|', which TryParse finds with LastIndexOf.
        return $"{body}|{Sign(body, machineCode)}";
    }

    private static bool TryParse(string raw, string machineCode,
        out DateTime firstUtc, out DateTime lastUtc, out string module)
    {
        firstUtc = lastUtc = default;
        module = "";

        var sep = raw.LastIndexOf('|');
        // A missing separator, or one at the very start, means there is no body to verify.
        if (sep <= 0) return false;

        var body = raw[..sep];
        var sig = raw[(sep + 1)..];
        // The signature is checked before any field is parsed. It is compared in fixed time as
        // ASCII bytes of the hex string, and a length mismatch fails.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(sig), Encoding.ASCII.GetBytes(Sign(body, machineCode))))
            return false;

        var parts = body.Split('|');
        if (parts.Length != 4 || parts[0] != "v2" || parts[3].Length == 0) return false;
        // NumberStyles.None rejects signs and whitespace, so no tick count can be negative.
        // Together with the MaxValue check below, the DateTime constructors cannot throw.
        if (!long.TryParse(parts[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var firstTicks)) return false;
        if (!long.TryParse(parts[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var lastTicks)) return false;
        if (firstTicks > DateTime.MaxValue.Ticks || lastTicks > DateTime.MaxValue.Ticks) return false;

        // Ticks carry no kind, so Utc is set explicitly.
        firstUtc = new DateTime(firstTicks, DateTimeKind.Utc);
        lastUtc = new DateTime(lastTicks, DateTimeKind.Utc);
        module = parts[3];
        return true;
    }

    /// <summary>
    /// İmza anahtarı: sabit önek + makine kodunun SHA-256 özeti; imza gövdenin HMAC-SHA256 değeridir.
    /// </summary>
    private static string Sign(string body, string machineCode)
    {
        // The key is SHA-256 of a prefix plus the machine code, so a different machine code makes
        // every stored record fail verification, which reads as an anomaly. The output is
        // uppercase hex, and the byte comparison is case-sensitive.
        var key = System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes("Pellenex.Trial.v1:" + machineCode));
        var mac = System.Security.Cryptography.HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(body));
        return Convert.ToHexString(mac);
    }
}

/// <summary>
/// Name is the file path, which appears in the log warnings.
/// </summary>
internal sealed class FileTrialSlot : ITrialSlot
{
    private readonly string _path;

    public FileTrialSlot(string path) => _path = path;

    public string Name => _path;

    public string? Read()
        => File.Exists(_path) ? File.ReadAllText(_path) : null;

    public void Write(string value)
    {
        var dir = Path.GetDirectoryName(_path);
        // The ProgramData subfolder may not exist on the first write, so it is created first.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The value goes to a temp file that is then moved over the target, so the record is
        // replaced in one step instead of being truncated and rewritten in place.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, value);
        File.Move(tmp, _path, overwrite: true);
    }
}

internal sealed class RegistryTrialSlot : ITrialSlot
{
    private readonly string _subKey;
    private readonly string _valueName;

    public RegistryTrialSlot(string subKey, string valueName)
    {
        _subKey = subKey;
        _valueName = valueName;
    }

    /// <summary>
    /// This name is used only to identify the slot in log messages.
    /// </summary>
    public string Name => @"HKLM\" + _subKey;

    public string? Read()
    {
        // Off Windows, Read returns null, which counts as empty, while Write throws, which
        // WriteAll logs and does not count.
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.LocalMachine.OpenSubKey(_subKey);
        // A missing key, missing value or non-string value all give null.
        return key?.GetValue(_valueName) as string;
    }

    public void Write(string value)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // CreateSubKey opens or creates the key. If the process lacks rights to HKLM it throws,
        // and WriteAll logs that.
        using var key = Registry.LocalMachine.CreateSubKey(_subKey, writable: true)!;
        key.SetValue(_valueName, value, RegistryValueKind.String);
    }
}
