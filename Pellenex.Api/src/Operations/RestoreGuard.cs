using System.Text.RegularExpressions;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Operations;
using Pellenex.Shared.Errors;

namespace Pellenex.Api.Operations;

/// <summary>Yedeğin migration günlüğündeki (schemaversions) en yüksek numara.</summary>
public sealed record BackupSchemaInfo(bool HasJournal, int Level);

/// <summary>
/// Yedeğin migration sınırı, DB'ye yazmadan, dosyanın schemaversions satırlarının
/// en yükseğinden okunur. Satırlar düz SQL çıktısının "COPY ... schemaversions"
/// bloğundan ya da "INSERT INTO ... schemaversions" deyimlerinden alınır.
/// </summary>
public static partial class BackupSchemaGate
{
    /// <summary>
    /// Null or empty input gives (false, 0), which Evaluate rejects.
    /// </summary>
    public static BackupSchemaInfo Parse(string? pgRestoreOutput)
    {
        if (string.IsNullOrEmpty(pgRestoreOutput))
            return new BackupSchemaInfo(false, 0);
        var has = false;
        var inCopy = false;
        var values = new List<string>();
        // Trimming '\r' lets CRLF output parse the same as LF.
        foreach (var raw in pgRestoreOutput.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (inCopy)
            {
                // A "\." line ends the COPY block. Every tab-separated field is collected, and
                // SchemaCompatibility.MaxLevel takes the result.
                if (line == "\\.") inCopy = false;
                else values.AddRange(line.Split('\t'));
                continue;
            }
            if (CopyHeader().IsMatch(line)) { has = true; inCopy = true; continue; }
            // --inserts / --column-inserts dökümü de aynı varlık kanıtı;
            // tırnaklı değerler satırdan alınır.
            if (InsertHeader().IsMatch(line))
            {
                has = true;
                // The captured text keeps doubled quotes ('') as written.
                values.AddRange(QuotedValue().Matches(line).Select(m => m.Groups["v"].Value));
            }
        }
        return new BackupSchemaInfo(has, SchemaCompatibility.MaxLevel(values));
    }

    public const string NewerBackupMessage =
        "Bu yedek daha yeni bir Pellenex sürümünden; önce sunucuyu güncelleyin.";
    public const string NotPellenexBackupMessage =
        "Bu dosya geçerli bir Pellenex yedeği değil: yedekte migration günlüğü (schemaversions) bulunamadı.";

    /// <remarks>
    /// Varlık kanıtı zorunlu: migration günlüğü olmayan ya da seviyesi 0 olan dosya
    /// geçerli yedek sayılmaz.
    /// </remarks>
    public static Error? Evaluate(BackupSchemaInfo info, int embeddedLevel)
    {
        // The presence check runs first, so a foreign file gets this message rather than the
        // version one.
        if (!info.HasJournal || info.Level == 0)
            return Error.Unprocessable(NotPellenexBackupMessage);
        // An equal level passes. For example, backup 13 against server 12 fails with "V0013" and
        // "V0012".
        if (info.Level > embeddedLevel)
            return Error.Unprocessable(
                $"{NewerBackupMessage} (yedek V{info.Level:D4}, sunucu V{embeddedLevel:D4})");
        return null;
    }

    /// <summary>
    /// An optional schema prefix, optional double quotes and any letter case all match. A column
    /// list "(" must follow.
    /// </summary>
    [GeneratedRegex(@"^COPY\s+(?:""?\w+""?\.)?""?schemaversions""?\s*\(",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CopyHeader();

    /// <summary>
    /// The table name must be followed by whitespace or "(", so a longer table name does not match.
    /// </summary>
    [GeneratedRegex(@"^INSERT\s+INTO\s+(?:""?\w+""?\.)?""?schemaversions""?[\s(]",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex InsertHeader();

    [GeneratedRegex(@"'(?<v>(?:[^']|'')*)'", RegexOptions.CultureInvariant)]
    private static partial Regex QuotedValue();
}

/// <summary>Bekleyen geri yükleme kaydı.</summary>
public sealed record PendingRestore(
    string RestoreId,
    string BackupFile,
    string SafetyBackupFile,
    string RequestedByUserId,
    string RequestedByName,
    DateTime RequestedAtUtc,
    int BackupLevel);
