using System.Data;
using System;
using System.Globalization;
using System.Collections.Generic;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Security;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Servis ücreti / kuver ayarları girdisi; <c>null</c> alan = mevcut değere dokunma.
/// </summary>
public sealed record ServiceChargeSettingsInput(
    bool? ServiceChargeEnabled = null,
    decimal? ServiceChargePercent = null,
    bool? CoverEnabled = null,
    decimal? CoverAmountPerGuest = null,
    Guid? ServiceTaxId = null,
    bool? SkipBeforePrepVoidRecords = null,
    bool? KitchenDisabled = null);

/// <summary>
/// Kasiyer azami iskonto yüzdesi (null = sınırsız) ve oturumun sınırsız iskonto yeteneği.
/// </summary>
public sealed record DiscountLimitDto(decimal? MaxCashierDiscountPercent, bool Unlimited);

/// <summary>
/// İşletme ayarları yazma servis giriş noktası.
/// <see cref="GetAsync"/> ortak <see cref="IReportSettingsRepository"/> <c>global</c>
/// okumasıdır; <see cref="SaveAsync"/> aynı satırı <b>upsert</b> eder (satır yoksa
/// insert, varsa update). İş günü başlangıcı <c>"SS:dd"</c> metninden (saat 00:00-23:59)
/// hesaplanır; geçersiz değer → <see cref="ErrorKinds.Unprocessable"/>. Yazma adımı
/// <c>BeginAsync → ... → CommitAsync</c>, catch→Rollback örüntüsünü izler.
/// </summary>
public sealed class ReportSettingsService
{
    private readonly IUnitOfWork _uow;
    private readonly IReportSettingsRepository _settings;
    private readonly IClock _clock;
    private readonly ICurrentUser _user;
    /// <summary>
    /// These optional dependencies may be absent. When they are, the tax existence check and
    /// product sync are skipped.
    /// </summary>
    private readonly ServiceChargeSync? _serviceCharges;
    private readonly ITaxRepository? _taxes;
    private readonly ILogger<ReportSettingsService>? _logger;

    public ReportSettingsService(
        IUnitOfWork uow,
        IReportSettingsRepository settings,
        IClock clock,
        ICurrentUser user,
        ServiceChargeSync? serviceCharges = null,
        ITaxRepository? taxes = null,
        ILogger<ReportSettingsService>? logger = null)
    {
        _uow = uow;
        _settings = settings;
        _clock = clock;
        _user = user;
        _serviceCharges = serviceCharges;
        _taxes = taxes;
        _logger = logger;
    }

    /// <summary>
    /// Aktif ayar dokümanı. Satır yok ise: varsayılanlar (00:00 / otomatik kapanış
    /// kapalı / kör kapanış kapalı). <c>BlindClose</c> da <c>global</c> satırdan okunur.
    /// <c>MaxCashierDiscountPercent</c> (null = sınırsız) da aynı satırdan
    /// gelir.
    /// </summary>
    public async Task<Result<ReportSettingsDto>> GetAsync(CancellationToken ct = default)
    {
        // Salt okuma — BeginAsync zorunda; bitişte geri alma no-op.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // A null scope reads the global row. A missing row is turned into defaults by ToDto.
            var row = await _settings.GetByScopeAsync(null, ct).ConfigureAwait(false);
            return Result.Success(ToDto(row));
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Kasiyer iskonto üst sınırı: <c>global</c> satırdaki değer ve oturumdaki rolün
    /// <c>discount.unlimited</c> yeteneğine sahip olup olmadığı.
    /// </summary>
    public async Task<Result<DiscountLimitDto>> GetDiscountLimitAsync(CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var row = await _settings.GetByScopeAsync(null, ct).ConfigureAwait(false);
            // A session with no role is never unlimited. Otherwise the role must hold the
            // discount.unlimited capability.
            var unlimited = _user.Role is { } role && Capabilities.Has(role, "discount.unlimited");
            // When no row exists, the cap is null, which means no limit.
            return Result.Success(new DiscountLimitDto(row?.MaxCashierDiscountPercent, unlimited));
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// İş günü başlangıcını ve (kart 15) otomatik vardiya kapanış anahtarını
    /// kaydeder. <paramref name="autoCloseShifts"/> <c>null</c> ise mevcut değer
    /// korunur; satır yok ise varsayılanlarla <b>insert</b>, varsa <b>update</b> edilir.
    /// </summary>
    public async Task<Result<ReportSettingsDto>> SaveAsync(
        string? businessDayStart,
        bool? autoCloseShifts = null,
        CancellationToken ct = default,
        bool? blindClose = null,
        decimal? maxCashierDiscountPercent = null,
        bool? allowRememberMe = null,
        ServiceChargeSettingsInput? serviceCharge = null)
    {
        // Kasiyer azami iskonto yüzdesi negatif olamaz (null = sınırsız; ≥100 → sınırsız).
        if (maxCashierDiscountPercent.HasValue && maxCashierDiscountPercent.Value < 0m)
            return Result.Failure<ReportSettingsDto>(Error.Unprocessable("Kasiyer azami iskonto yüzdesi negatif olamaz."));

        // Servis ücreti ayarları doğrulanır (yüzde / kuver tutarı).
        if (serviceCharge?.ServiceChargePercent is < 0m or > 100m)
            return Result.Failure<ReportSettingsDto>(
                Error.Unprocessable("Servis ücreti oranı %0 ile %100 arasında olmalıdır."));
        // The range is tested on the unrounded value before any transaction starts. For example,
        // 100000.004 is rejected here.
        if (serviceCharge?.CoverAmountPerGuest is < 0m or > 100000m)
            return Result.Failure<ReportSettingsDto>(
                Error.Unprocessable("Kişi başı kuver tutarı 0 ile 100.000 arasında olmalıdır."));

        // İş günü başlangıcı zorunlu — geçersiz/boş → Unprocessable (açık kontrat).
        if (!TryParseTime(businessDayStart, out var minutes))
        {
            // Covers null, blank and malformed text alike, so a save always requires a valid start
            // time.
            return Result.Failure<ReportSettingsDto>(
                Error.Unprocessable($"Geçersiz iş günü başlangıç saati: '{businessDayStart}'. Beklenen biçim SS:dd (00:00-23:59)."));
        }

        // The transaction is opened only after all input checks pass, so rejected input never
        // begins or rolls back a unit of work.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Only marks the clock value as UTC without converting it. The stored timestamps
            // therefore always carry the Utc kind.
            var now = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
            var row = await _settings.GetByScopeAsync(null, ct).ConfigureAwait(false);

            // A null result means no global row exists yet. This branch creates it, and the else
            // branch updates the existing one.
            if (row is null)
            {
                row = new ReportSettingsRow
                {
                    Id = Guid.NewGuid(),
                    BranchId = null, // Yalnız işletme geneli (global) kapsam.
                    BusinessDayStartMinutes = minutes,
                    AutoCloseShifts = autoCloseShifts ?? false,
                    BlindClose = blindClose ?? false,
                    // Yaratma yolunda hatırla-beni varsayılan AÇIK.
                    AllowRememberMe = allowRememberMe ?? true,
                    // Yalnız gerçekten verildiyse yazılır (null = sınırsız).
                    MaxCashierDiscountPercent = NormalizeLimit(maxCashierDiscountPercent),
                    CreatedAtUtc = now,
                    CreatedBy = _user.UserId,
                    // Yeni satırda güncelleme damgası oluşturma ile aynı.
                    UpdatedAtUtc = now,
                    UpdatedBy = _user.UserId,
                };
                // Servis ücreti/kuver ayarları (yalnız verilenler yazılır).
                var chargeInvalid = await ApplyServiceChargeAsync(row, serviceCharge, ct).ConfigureAwait(false);
                // Every failure from the helper is returned before any EnsureProductAsync call.
                // The explicit rollback ends the transaction because the catch block only runs on
                // exceptions.
                if (chargeInvalid is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<ReportSettingsDto>(chargeInvalid);
                }

                // The row is inserted only after the charge settings are merged and validated, so
                // it is written once with all fields.
                await _settings.InsertAsync(row, ct).ConfigureAwait(false);
            }
            else
            {
                // The start time is always overwritten because it is required. Every other field
                // changes only when its argument is non-null.
                row.BusinessDayStartMinutes = minutes;
                if (autoCloseShifts.HasValue)
                    row.AutoCloseShifts = autoCloseShifts.Value;
                if (blindClose.HasValue)
                    row.BlindClose = blindClose.Value;
                // Hatırla-beni girişi yalnız verilince
                // dokunulur (parametre eksikliği mevcut değeri korur).
                if (allowRememberMe.HasValue)
                    row.AllowRememberMe = allowRememberMe.Value;
                // Üst sınır yalnız gerçekten verilmişse yazılır (argüman
                // yokluğu mevcut değeri korur).
                if (maxCashierDiscountPercent.HasValue)
                    row.MaxCashierDiscountPercent = NormalizeLimit(maxCashierDiscountPercent);
                // Yalnız verilenler yazılır (null = mevcut değer korunur).
                var chargeInvalidOnUpdate = await ApplyServiceChargeAsync(row, serviceCharge, ct).ConfigureAwait(false);
                if (chargeInvalidOnUpdate is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<ReportSettingsDto>(chargeInvalidOnUpdate);
                }

                // Update stamps are set only on the success path, after charge validation has
                // passed.
                row.UpdatedAtUtc = now;
                row.UpdatedBy = _user.UserId;
                await _settings.UpdateAsync(row, ct).ConfigureAwait(false);
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ToDto(row));
        }
        catch
        {
            // Any exception thrown after BeginAsync rolls back, and the bare rethrow keeps the
            // original stack trace.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// "SS:dd" metnini (1-2 haneli saat, iki haneli dakika; 00…23, 00…59) bir günün
    /// dakikasına çevirir; geçersiz/boş → <c>false</c>.
    /// </summary>
    public static bool TryParseTime(string? text, out int minutes)
    {
        minutes = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Accepts one- or two-digit hours with two-digit minutes under the invariant culture,
        // after trimming. Both "7:05" and "07:05" pass, while "7:5" fails.
        if (!TimeOnly.TryParseExact(text.Trim(), new[] { "HH:mm", "H:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
            return false;
        // For example, "08:30" gives 8 * 60 + 30 = 510, and "23:59" gives 1439.
        minutes = t.Hour * 60 + t.Minute;
        return minutes is >= 0 and <= 1439;
    }

    // ---- Servis ücreti / kuver yardımcıları ------------------

    /// <summary>
    /// Verilen ayar nesnesini satıra uygular (null = dokunma). KDV seçimi bulunamayan
    /// bir tax-<c>Id</c> ise <c>Unprocessable</c> döner; <c>Guid.Empty</c> = seçim yok
    /// (null'a çevrilir). Etkin ama tutarı sıfır olan ayar <c>Unprocessable</c> döner;
    /// etkin olanlar için servis ücreti / kuver ürünü sabitlenir
    /// (<see cref="ServiceChargeSync"/>); KDV tanımı çözülemezse <c>Unprocessable</c> döner.
    /// </summary>
    private async Task<Error?> ApplyServiceChargeAsync(
        ReportSettingsRow row, ServiceChargeSettingsInput? input, CancellationToken ct)
    {
        // A null settings object leaves every charge field untouched and skips validation and
        // product sync.
        if (input is null)
            return null;

        // "Hazırlık öncesi iptalleri kaydetme" ayarı değiştiyse audit WARN; ardından
        // skip + mutfak süper-anahtarı alanları yazılır — bunlar ürün bağımlılığı
        // taşımaz, KDV/ürün senkronundan önce uygulanır.
        if (input.SkipBeforePrepVoidRecords is { } skip)
        {
            // The warning is logged only on an actual change. The value is written either way.
            if (skip != row.SkipBeforePrepVoidRecords)
            {
                _logger?.LogWarning(
                    "{UserId} kullanıcısı 'hazırlık öncesi iptalleri kaydetme' ayarını {Old} → {New} yaptı; kapsam: {Scope}",
                    _user.UserId, row.SkipBeforePrepVoidRecords, skip,
                    row.BranchId is { } b ? $"şube {b}" : "tüm işletme");
            }
            row.SkipBeforePrepVoidRecords = skip;
        }

        // Mutfak Kullanılmıyor süper-anahtarı: değiştiyse audit WARN, ardından yazılır.
        if (input.KitchenDisabled is { } kitchenOff)
        {
            if (kitchenOff != row.KitchenDisabled)
            {
                _logger?.LogWarning(
                    "{UserId} kullanıcısı 'mutfak kullanılmıyor' ayarını {Old} → {New} yaptı; kapsam: {Scope}",
                    _user.UserId, row.KitchenDisabled, kitchenOff,
                    row.BranchId is { } b ? $"şube {b}" : "tüm işletme");
            }
            row.KitchenDisabled = kitchenOff;
        }

        if (input.ServiceChargeEnabled is { } se) row.ServiceChargeEnabled = se;
        // Rounds away from zero to two places after the range check, so 12.345 is stored as 12.35.
        // A percent of 0.004 passes the range check, becomes 0.00, and is then rejected below if
        // the charge is enabled.
        if (input.ServiceChargePercent is { } sp) row.ServiceChargePercent = decimal.Round(sp, 2, MidpointRounding.AwayFromZero);
        if (input.CoverEnabled is { } ce) row.CoverEnabled = ce;
        if (input.CoverAmountPerGuest is { } ca) row.CoverAmountPerGuest = decimal.Round(ca, 2, MidpointRounding.AwayFromZero);

        if (input.ServiceTaxId is { } taxId)
        {
            // An empty Guid clears the tax selection instead of being looked up.
            if (taxId == Guid.Empty)
            {
                row.ServiceTaxId = null;
            }
            else
            {
                // The tax id is checked for existence only when a tax repository is registered.
                // Without one, any non-empty id is stored as given.
                if (_taxes is not null && await _taxes.GetByIdAsync(taxId, ct).ConfigureAwait(false) is null)
                    return Error.Unprocessable("Seçilen KDV tanımı bulunamadı.");
                row.ServiceTaxId = taxId;
            }
        }

        // Etkin ayar için tutar sıfırdan büyük olmalı; ardından servis ücreti / kuver
        // ürünü + vergi eşlemesi sabitlenir (bkz. ServiceChargeSync).
        if (row.ServiceChargeEnabled && row.ServiceChargePercent <= 0m)
            return Error.Unprocessable("Servis ücreti açıkken oran sıfırdan büyük olmalıdır.");
        if (row.CoverEnabled && row.CoverAmountPerGuest <= 0m)
            return Error.Unprocessable("Kuver açıkken kişi başı tutar sıfırdan büyük olmalıdır.");

        // Product sync runs on every save that passes a settings object while either charge is
        // enabled, even if nothing changed. It is skipped entirely when ServiceChargeSync is not
        // registered.
        if (_serviceCharges is not null && (row.ServiceChargeEnabled || row.CoverEnabled))
        {
            var tax = await _serviceCharges.ResolveTaxAsync(row.ServiceTaxId, ct).ConfigureAwait(false);
            if (tax is null)
                return Error.Unprocessable("Servis ücreti/kuver için KDV tanımı bulunamadı (KDV %10 tanımlayın).");

            if (row.ServiceChargeEnabled)
                await _serviceCharges.EnsureProductAsync("ServiceCharge", tax, ct).ConfigureAwait(false);
            if (row.CoverEnabled)
                await _serviceCharges.EnsureProductAsync("Cover", tax, ct).ConfigureAwait(false);
        }
        return null;
    }

    /// <summary>Yüzde sınırı yuvarlanarak saklanır; null/≥100 → sınırsız.</summary>
    private static decimal? NormalizeLimit(decimal? percent)
        => percent is { } p && p < 100m ? decimal.Round(p, 2) : null;

    /// <summary>Dakikayı "SS:dd" biçimine çevirir.</summary>
    public static string FormatTime(int minutes)
    {
        // Expects a minute of the day. For example, 510 becomes "08:30".
        return $"{minutes / 60:00}:{minutes % 60:00}";
    }

    private static ReportSettingsDto ToDto(ReportSettingsRow? row)
    {
        // With no row, the start defaults to "00:00" (0 minutes), and the update time below is
        // null.
        var minutes = row?.BusinessDayStartMinutes ?? 0;
        return new ReportSettingsDto(
            FormatTime(minutes),
            minutes,
            row is null ? null : DateTime.SpecifyKind(row.UpdatedAtUtc, DateTimeKind.Utc),
            row?.AutoCloseShifts ?? false,
            // Satır yok (migration öncesi/yaratılmamış) ⇒ kör kapanış kapalı.
            row?.BlindClose ?? false,
            row?.MaxCashierDiscountPercent,
            // Hatırla-beni: satır yok = açık.
            row?.AllowRememberMe ?? true,
            // Satır yok = servis ücreti/kuver kapalı (0/ürünsüz).
            row?.ServiceChargeEnabled ?? false,
            row?.ServiceChargePercent ?? 0m,
            row?.CoverEnabled ?? false,
            row?.CoverAmountPerGuest ?? 0m,
            row?.ServiceTaxId,
            // Hazırlık öncesi iptal atlama: satır yok = kapalı.
            row?.SkipBeforePrepVoidRecords ?? false,
            // Mutfak devre-dışı: satır yok = kapalı.
            row?.KitchenDisabled ?? false);
    }

}

/// <summary>
/// İptal/ikram/indirim nedeni kodu → gösterim adı. Bu eşleme saf uygulama
/// yardımcısıdır, servis iş kuralı veya repo sözleşmesi değildir. Satır bir kod
/// taşır, ekrana basılan metin bu eşlemeden geçirilir.
/// </summary>
public static class ReasonCodeLabels
{
    /// <summary>
    /// Bilinen neden kodları. Eşlemede olmayan kodlar için <see cref="Label"/>
    /// yedek adı ya da kodun kendisini döndürür — boş kalan hücre yerine.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["WRONG_ORDER"] = "Yanlış sipariş",
        ["CUSTOMER_CANCEL"] = "Müşteri vazgeçti",
        ["OUT_OF_STOCK"] = "Ürün kalmadı",
        ["GUEST_SATISFACTION"] = "Müşteri memnuniyeti",
        ["DELAY"] = "Gecikme telafisi",
        ["STAFF"] = "Personel ikramı",
        ["COOKED_RETURN"] = "Pişmiş ürün iadesi",
        ["SPILLED"] = "Döküldü/bozuldu",
        ["OTHER"] = "Diğer",

        // Stok zayıflatma nedenleri (Expired/Damaged/Spilled/Overproduction).
        ["Expired"] = "Son kullanma tarihi geçti",
        ["Damaged"] = "Hasarlı / yandı",
        ["Spilled"] = "Döküldü",
        ["Overproduction"] = "Fazla üretim",
        ["Other"] = "Diğer",
    };

    /// <summary>
    /// Kodun gösterim adı. Sıra: eşleme → <paramref name="fallbackName"/>
    /// → ham kod (bilinmeyen kod düz gösterilir).
    /// Boş kod → <paramref name="fallbackName"/> ya da sabit etiket.
    /// </summary>
    public static string Label(string? code, string? fallbackName = null)
    {
        // For a blank code, the fallback is returned as given even if it is blank itself. Only a
        // null fallback yields the fixed label, whereas the branch below skips a blank fallback.
        if (string.IsNullOrWhiteSpace(code))
            return fallbackName ?? "Belirtilmemiş";
        // Lookup is ordinal and case-sensitive. "SPILLED" and "Spilled" are separate keys with
        // different labels, and "spilled" matches neither, so it falls through to the fallback or
        // the raw code.
        return Labels.TryGetValue(code, out var label)
            ? label
            : (!string.IsNullOrWhiteSpace(fallbackName) ? fallbackName : code);
    }
}

/// <summary>
/// Satış aşama + hizmet tipi Türkçe etiketleri: servis akışı aşama etiketleri
/// (<c>Hold</c> dahil) ve hizmet-tipi etiketleri (Masa/Gel Al/Paket/Belirsiz).
/// </summary>
public static class ServiceStages
{
    /// <summary>
    /// These strings are the stage codes matched by Label. Changing a value changes which input
    /// gets a label.
    /// </summary>
    public const string Hold = "Hold";
    public const string Queue = "Queue";
    public const string Prep = "Prep";
    public const string ServiceWait = "ServiceWait";
    public const string Total = "Total";

    /// <summary>
    /// An unknown stage code is returned unchanged rather than mapped.
    /// </summary>
    public static string Label(string stage) => stage switch
    {
        Hold => "Bekletme (beklet → marş)",
        Queue => "Kuyruk (gönderim → başlama)",
        Prep => "Hazırlık (başlama → hazır)",
        ServiceWait => "Servis bekleme (hazır → servise alma/teslim)",
        Total => "Toplam (gönderim → teslim)",
        _ => stage,
    };

    /// <summary>
    /// Hizmet tipi kodu → Türkçe etiket.
    /// </summary>
    public static string ServiceTypeLabel(string serviceType) => serviceType switch
    {
        "DineIn" => "Masa",
        "TakeAway" => "Gel al",
        "Delivery" => "Paket",
        _ => "Belirsiz",
    };

    /// <summary>
    /// Yetenek kodu → Türkçe etiket. Bilinmeyen kod olduğu gibi döner.
    /// </summary>
    public static string CapabilityLabel(string capability) => capability switch
    {
        "sale.void" => "Adisyon iptali",
        "sale.void_item" => "Kalem iptali",
        "sale.comp" => "İkram",
        "sale.discount" => "İndirim",
        "sale.move" => "Masa taşıma",
        "sale.merge" => "Masa birleştirme",
        "refund.create" => "İade",
        "printer.reprint" => "Yeniden basım",
        "sale.checkout" => "Satış kapatma",
        "payment.collect" => "Tahsilat",
        _ => capability,
    };

    /// <summary>
    /// Verilen mutfak aşaması hazırlık başlangıcı veya sonrasındaki aşamalardan
    /// biri mi (Preparing, Ready, PickedUp, Served)? Bilinmeyen, boş veya
    /// Queued aşama → <c>false</c>.
    /// </summary>
    public static bool IsAfterPrep(string? kitchenStage) =>
        kitchenStage is "Preparing" or "Ready" or "PickedUp" or "Served";
}
