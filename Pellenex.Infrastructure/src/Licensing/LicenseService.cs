/*
 * Decides whether the application is licensed by verifying a signed token read from a file against
 * this machine's code and the app's major version. When no valid licence exists, it falls back to
 * a per-machine trial. Each evaluation produces an immutable LicenseState snapshot held in a
 * volatile field, and every public property reads it through Current, which rebuilds a valid trial
 * snapshot when the trial expires or the clock moves. Reload, StartTrial and Activate replace the
 * snapshot after the trial store or licence file changes, the last two under _writeLock; Preview
 * verifies a token without storing anything.
 */
using System.Reflection;
using Pellenex.Application.Abstractions;
using Pellenex.Licensing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pellenex.Infrastructure.Licensing;

internal sealed class LicenseService : ILicenseService
{
    private readonly LicenseOptions _options;
    /// <summary>
    /// Null when the embedded public key could not be loaded; every verification path then reports
    /// a configuration failure instead of calling it.
    /// </summary>
    private readonly LicenseVerifier? _verifier;
    /// <summary>
    /// Major version passed to each verification and used as the major of trial snapshots.
    /// </summary>
    private readonly int _appMajor;
    /// <summary>
    /// When true, EvaluateLicense grants every module without reading a file, and Evaluate never
    /// consults the trial store.
    /// </summary>
    private readonly bool _devBypass;
    private readonly ILogger<LicenseService> _logger;
    /// <summary>
    /// Null disables trials entirely: CanStartTrial stays false, StartTrial refuses and
    /// TrialDurationDays is 0.
    /// </summary>
    private readonly TrialStore? _trial;
    /// <summary>
    /// Clock for trial checks and snapshot ageing; defaults to DateTime.UtcNow when the internal
    /// constructor is given none.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Serialises the writers that replace _state after a trial start, an activation or a trial
    /// refresh in Current.
    /// </summary>
    private readonly object _writeLock = new();

    /// <summary>
    /// Immutable result of one evaluation. EvaluatedAtUtc is set only by the Trial factory, so
    /// Valid and Invalid snapshots keep the default and are never aged by Current.
    /// </summary>
    private sealed record LicenseState(
        bool IsValid,
        string? Reason,
        string? Customer,
        int? Major,
        IReadOnlySet<LicenseModule> Modules,
        DateTime? TrialEndsUtc = null,
        DateTime EvaluatedAtUtc = default,
        bool CanStartTrial = false)
    {
        /// <summary>
        /// One shared empty set backs every Invalid snapshot.
        /// </summary>
        private static readonly IReadOnlySet<LicenseModule> Empty = new HashSet<LicenseModule>();
        public static LicenseState Invalid(string reason, int? major = null) => new(false, reason, null, major, Empty);
        public static LicenseState Valid(string customer, IReadOnlySet<LicenseModule> modules, int? major) => new(true, null, customer, major, modules);
        public static LicenseState Trial(IReadOnlySet<LicenseModule> modules, int major, DateTime endsUtc, DateTime nowUtc)
            => new(true, null, "Deneme sürümü", major, modules, endsUtc, nowUtc);
    }

    /// <summary>
    /// Volatile so readers on any thread see the latest published snapshot; snapshots are replaced
    /// whole, never changed in place.
    /// </summary>
    private volatile LicenseState _state;

    /// <summary>
    /// Fixes the major version at 1 and takes AppVersion from the entry assembly as three parts,
    /// such as 1.4.2; when that is unavailable the other constructor falls back to 1.0.0.
    /// </summary>
    public LicenseService(
        IOptions<LicenseOptions> options,
        IMachineFingerprintProvider fingerprint,
        ILogger<LicenseService> logger)
        : this(options.Value, fingerprint, logger, BuildEmbeddedVerifier(logger),
               appMajor: 1,
               appVersion: Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3),
               trial: TrialStore.CreateDefault(logger))
    {
    }

    internal LicenseService(
        LicenseOptions options,
        IMachineFingerprintProvider fingerprint,
        ILogger<LicenseService> logger,
        LicenseVerifier? verifier,
        int appMajor,
        string? appVersion = null,
        bool devBypass = false,
        TrialStore? trial = null,
        Func<DateTime>? utcNow = null)
    {
        _trial = trial;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);

        _options = options;
        _logger = logger;
        // A null verifier triggers another attempt to load the embedded key, which logs again if
        // it fails.
        _verifier = verifier ?? BuildEmbeddedVerifier(logger);
        _appMajor = appMajor;
        _devBypass = devBypass;

        AppMajorVersion = appMajor;
        AppVersion = appVersion ?? $"{appMajor}.0.0";
        Mode = options.Mode;
        // Must run before Evaluate, which reads MachineCode; a fingerprint failure leaves it null
        // and the state becomes invalid.
        MachineCode = SafeGetMachineCode(fingerprint, logger);
        _state = Evaluate();
        LogState();
    }

    public PackageMode Mode { get; }
    public string? MachineCode { get; }
    public string AppVersion { get; }
    public int AppMajorVersion { get; }

    public bool IsValid => Current.IsValid;
    public string? InvalidReason => Current.Reason;
    public string? Customer => Current.Customer;
    public int? MajorVersion => Current.Major;
    public IReadOnlySet<LicenseModule> Modules => Current.Modules;

    /// <summary>
    /// A trial is a valid snapshot carrying an end time; paid licences leave TrialEndsUtc null.
    /// </summary>
    public bool IsTrial => Current.TrialEndsUtc is not null && Current.IsValid;
    public DateTime? TrialEndsUtc => IsTrial ? Current.TrialEndsUtc : null;
    public bool CanStartTrial => Current.CanStartTrial;
    public int TrialDurationDays => _trial?.DurationDays ?? 0;

    /// <summary>
    /// Requires validity as well as membership in the module set.
    /// </summary>
    public bool HasModule(LicenseModule module) => Current is { IsValid: true } s && s.Modules.Contains(module);

    /// <summary>
    /// Licence snapshots are returned as they are. A valid trial snapshot is rebuilt once it has
    /// passed its end or the clock has moved an hour from its evaluation (either way), so expiry
    /// and a clock set back take effect without a restart.
    /// </summary>
    private LicenseState Current
    {
        get
        {
            var snap = _state;
            if (snap.TrialEndsUtc is not { } end || !snap.IsValid)
            {
                return snap;
            }

            var now = _utcNow();
            // Example: a snapshot evaluated at 10:00 that ends tomorrow is served until 11:00 and
            // rebuilt at 11:00. If the clock is set back to 08:30, the 1.5-hour gap also forces a
            // rebuild, because Duration makes it positive.
            if (now < end && (now - snap.EvaluatedAtUtc).Duration() < TimeSpan.FromHours(1))
            {
                return snap;
            }

            lock (_writeLock)
            {
                // Another thread replaced the snapshot while this one waited, so its result is
                // reused instead of evaluating twice.
                if (!ReferenceEquals(snap, _state))
                {
                    return _state;
                }

                _state = Evaluate();
                LogState();
                return _state;
            }
        }
    }

    /// <summary>
    /// Re-reads the licence file and trial store and publishes the result.
    /// </summary>
    public void Reload()
    {
        _state = Evaluate();
        LogState();
    }

    public LicenseActivationResult StartTrial(LicenseModule module)
    {
        // Trials are tied to the machine code, so without one, or without a trial store, nothing
        // is recorded.
        if (_trial is null || string.IsNullOrEmpty(MachineCode))
        {
            return new(false, "Deneme süresi bu kurulumda kullanılamıyor.");
        }

        lock (_writeLock)
        {
            // CanStartTrial is set only when the trial store reported NotStarted. The message
            // separates a device that is already licensed or in trial from one whose trial is used
            // up.
            if (!_state.CanStartTrial)
            {
                var reason = _state.IsValid
                    ? "Bu cihazda zaten geçerli bir lisans ya da deneme var."
                    : "Deneme bu cihazda daha önce kullanılmış. Devam etmek için lisans aktive edin.";
                return new(false, reason);
            }

            TrialStatus status;
            try
            {
                // The module is stored by its enum name, which MapModules reads back when the
                // trial is evaluated.
                status = _trial.Start(MachineCode, module.ToString(), _utcNow());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Deneme başlatılamadı.");
                return new(false, "Deneme süresi başlatılamadı.");
            }

            if (status.State != TrialState.Active)
            {
                return new(false, status.Reason ?? "Deneme süresi başlatılamadı.");
            }

            _logger.LogWarning("Deneme başlatıldı: modül={Module}", module);
            // Success is judged from a fresh evaluation rather than the store's reply, so the
            // returned result matches what the properties will report.
            _state = Evaluate();
            LogState();
            return _state.IsValid
                ? new(true)
                : new(false, _state.Reason ?? "Deneme süresi başlatılamadı.");
        }
    }

    /// <summary>
    /// Verifies a token for display only: no file is written and the published state is unchanged.
    /// </summary>
    public LicensePreviewResult Preview(string token)
    {
        var empty = new HashSet<LicenseModule>();
        if (string.IsNullOrWhiteSpace(MachineCode))
        {
            return new(false, "Makine parmak izi belirlenemedi.", empty);
        }

        if (_verifier is null)
        {
            return new(false, "Lisans doğrulayıcı yapılandırılamadı.", empty);
        }

        try
        {
            var check = _verifier.Verify(token, MachineCode, _appMajor);
            return check.IsValid
                ? new(true, null, MapModules(check.Modules))
                : new(false, check.InvalidReason ?? "Lisans geçersiz.", empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lisans önizleme doğrulaması başarısız.");
            return new(false, "Lisans doğrulanamadı.", empty);
        }
    }

    public LicenseActivationResult Activate(string token)
    {
        if (string.IsNullOrWhiteSpace(MachineCode))
        {
            return new(false, "Makine parmak izi belirlenemedi.");
        }

        if (_verifier is null)
        {
            return new(false, "Lisans doğrulayıcı yapılandırılamadı.");
        }

        LicenseCheck check;
        try
        {
            // The token is verified before any disk write, so a rejected token never replaces an
            // existing licence file.
            check = _verifier.Verify(token, MachineCode, _appMajor);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lisans doğrulaması başarısız (aktivasyon).");
            return new(false, "Lisans doğrulanamadı.");
        }

        if (!check.IsValid)
        {
            return new(false, check.InvalidReason ?? "Lisans geçersiz.");
        }

        var path = ResolvePath(_options);
        try
        {
            lock (_writeLock)
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Writing to a side file and moving it over the target replaces the licence whole;
                // a failure before the move leaves the old file in place.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, token.Trim());
                File.Move(tmp, path, overwrite: true);
                // The stored file is re-read and verified, so a token that passes here but fails
                // from disk still reports failure.
                _state = Evaluate();
                LogState();
                var now = _state;
                return now.IsValid
                    ? new(true)
                    : new(false, now.Reason ?? "Lisans yazıldı ama doğrulanamadı.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lisans dosyası yazılamadı: {Path}", path);
            return new(false, "Lisans dosyası yazılamadı.");
        }
    }

    private static LicenseVerifier? BuildEmbeddedVerifier(ILogger logger)
    {
        try
        {
            return LicenseVerifier.FromEmbeddedKey();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Gömülü lisans genel anahtarı yüklenemedi.");
            return null;
        }
    }

    private void LogState()
    {
        // Checked first because a trial snapshot is also valid and would otherwise be logged as a
        // paid licence.
        if (_state.IsValid && _state.TrialEndsUtc is { } trialEnd)
        {
            _logger.LogWarning(
                "Lisanssız deneme sürümü: bitiş {End:u} (makine kodu: {Machine})",
                trialEnd, MachineCode);
        }
        else if (_state.IsValid)
        {
            _logger.LogInformation(
                "Lisans geçerli. Makine={Machine}, modüller={Modules}, sürüm=v{Major}.x",
                MachineCode, string.Join(",", _state.Modules), _state.Major);
        }
        else
        {
            _logger.LogWarning("Lisans geçersiz: {Reason} (makine kodu: {Machine})", _state.Reason, MachineCode);
        }
    }

    /// <summary>
    /// Relative paths are joined to the application base directory, not the working directory.
    /// </summary>
    private static string ResolvePath(LicenseOptions o) =>
        Path.IsPathRooted(o.FilePath) ? o.FilePath : Path.Combine(AppContext.BaseDirectory, o.FilePath);

    private static string? SafeGetMachineCode(IMachineFingerprintProvider fingerprint, ILogger logger)
    {
        try
        {
            return fingerprint.GetMachineCode();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Makine parmak izi okunamadı.");
            return null;
        }
    }

    /// <summary>
    /// A valid licence wins, and the trial store is consulted only when the licence is invalid and
    /// trials are possible. Store errors fall back to the licence result with CanStartTrial false.
    /// </summary>
    private LicenseState Evaluate()
    {
        var license = EvaluateLicense();
        if (license.IsValid || _trial is null || _devBypass || string.IsNullOrEmpty(MachineCode))
        {
            return license;
        }

        var now = _utcNow();
        TrialStatus status;
        try
        {
            status = _trial.Evaluate(MachineCode, now);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Deneme süresi değerlendirilemedi.");
            return license;
        }

        // True exactly when EvaluateLicense reported the missing-file reason, despite its name;
        // any other failure, such as a rejected token, leaves it false.
        var hasLicenseFile = license.Reason?.StartsWith("Lisans dosyası bulunamadı", StringComparison.Ordinal) ?? false;

        if (status.State == TrialState.NotStarted)
        {
            // A licence file is present but failed, so its reason is kept and the trial is offered
            // alongside it.
            if (!hasLicenseFile)
            {
                return license with { CanStartTrial = true };
            }

            return LicenseState.Invalid(
                $"Lisans bulunamadı. {_trial.DurationDays} günlük denemeyi başlatabilir ya da lisansınızı girebilirsiniz.",
                license.Major) with { CanStartTrial = true };
        }

        if (status.State == TrialState.Active)
        {
            // The stored module name goes through MapModules; a null name becomes an empty string,
            // which matches nothing and yields no modules.
            return LicenseState.Trial(MapModules(new[] { status.Module ?? "" }), _appMajor, status.EndsUtc!.Value, now);
        }

        // The trial is used up or otherwise inactive. A present but failing licence keeps its own
        // reason; with no file, the trial store's reason is shown, falling back to the licence
        // reason.
        if (!hasLicenseFile)
        {
            return license;
        }

        return LicenseState.Invalid(status.Reason ?? license.Reason, license.Major);
    }

    private LicenseState EvaluateLicense()
    {
        // This warning is logged on every evaluation, including each Reload and trial refresh.
        if (_devBypass)
        {
            _logger.LogWarning("Lisans zorlaması atlandı (DEBUG/geliştirme build'i): tüm modüller açık.");
            return LicenseState.Valid(
                "DEBUG (lisans bypass)",
                new HashSet<LicenseModule>(Enum.GetValues<LicenseModule>()),
                _appMajor);
        }

        if (string.IsNullOrEmpty(MachineCode))
        {
            return LicenseState.Invalid("Makine parmak izi belirlenemedi.");
        }

        if (_verifier is null)
        {
            return LicenseState.Invalid("Lisans doğrulayıcı yapılandırılamadı.");
        }

        var path = ResolvePath(_options);
        if (!File.Exists(path))
        {
            // Evaluate tests for this message prefix to detect a missing file, so changing the
            // text changes trial behaviour.
            return LicenseState.Invalid("Lisans dosyası bulunamadı: " + _options.FilePath);
        }

        string token;
        try
        {
            // Trimmed to match how Activate writes the token.
            token = File.ReadAllText(path).Trim();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lisans dosyası okunamadı: {Path}", path);
            return LicenseState.Invalid("Lisans dosyası okunamadı.");
        }

        LicenseCheck check;
        try
        {
            check = _verifier.Verify(token, MachineCode, _appMajor);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lisans doğrulaması başarısız.");
            return LicenseState.Invalid("Lisans doğrulanamadı (yapılandırma hatası).");
        }

        if (!check.IsValid)
        {
            // The token's major version stays on the invalid snapshot and is exposed through
            // MajorVersion.
            return LicenseState.Invalid(check.InvalidReason, check.MajorVersion);
        }

        return LicenseState.Valid(check.Customer, MapModules(check.Modules), check.MajorVersion);
    }

    /// <summary>
    /// Names match case-insensitively, unknown ones are dropped and duplicates collapse. Hirdavat
    /// also grants Bakkal; for example, ["hirdavat", "RESTORAN", "x"] gives {Hirdavat, Bakkal,
    /// Restoran}.
    /// </summary>
    private static IReadOnlySet<LicenseModule> MapModules(IReadOnlyList<string> names)
    {
        var set = new HashSet<LicenseModule>();
        foreach (var name in names)
        {
            if (string.Equals(name, "Bakkal", StringComparison.OrdinalIgnoreCase))
            {
                set.Add(LicenseModule.Bakkal);
            }
            else if (string.Equals(name, "Restoran", StringComparison.OrdinalIgnoreCase))
            {
                set.Add(LicenseModule.Restoran);
            }
            else if (string.Equals(name, "Hirdavat", StringComparison.OrdinalIgnoreCase))
            {
                set.Add(LicenseModule.Hirdavat);
                set.Add(LicenseModule.Bakkal);
            }
            else if (string.Equals(name, "MikroEntegrasyon", StringComparison.OrdinalIgnoreCase))
            {
                set.Add(LicenseModule.MikroEntegrasyon);
            }
            else if (string.Equals(name, "YemeksepetiEntegrasyon", StringComparison.OrdinalIgnoreCase))
            {
                set.Add(LicenseModule.YemeksepetiEntegrasyon);
            }
            else if (string.Equals(name, "TrendyolEntegrasyon", StringComparison.OrdinalIgnoreCase))
            {
                set.Add(LicenseModule.TrendyolEntegrasyon);
            }
        }

        return set;
    }
}
