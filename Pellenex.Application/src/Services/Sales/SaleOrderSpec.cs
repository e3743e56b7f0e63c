/*
 * Validates and normalises a take-away or delivery order request into an immutable record, and
 * converts UTC instants to a business time zone. Create is the strict path: each rule violation
 * returns a validation failure. CreatePlatform is the lenient path: it trims and truncates fields,
 * drops a malformed phone, and passes Create a "-" placeholder address for delivery orders. It
 * then swaps in the real, possibly null, address and the trimmed external identifiers with a
 * with-expression. The zone used by BusinessDate and ToBusinessTime is resolved once, when the
 * type initialises.
 */
namespace Pellenex.Application.Services.Sales;

using System;
using System.Linq;
using System.Text.Json.Serialization;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

/// <summary>
/// Paket/gel-al sipariş istemci zarfı. Servis tipi TakeAway veya Delivery,
/// ödeme zamanı bilinen bir değer olmalıdır.
/// <see cref="PromisedReadyAtUtc"/> — yerel zaman gelirse UTC'ye çevrilir,
/// aksi halde UTC kabul edilir. Alan null kalabilir.
/// <see cref="BusinessDate"/> = işletme saat diliminde yerel gün.
/// </summary>
public sealed record SaleOrderSpec(
    string ServiceType,
    string PaymentTiming,
    DateTime? PromisedReadyAtUtc,
    Guid? CustomerId,
    string? CustomerName,
    string? CustomerPhone,
    string? DeliveryAddress,
    string? DeliveryNote,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ExternalSource = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ExternalRef = null)
{
    /// <summary>Platform-kaynaklı sipariş: dış kaynak ve dış kimlik zorunlu.
    /// Alanlar uzunluk sınırına kırpılır; bozuk telefon atlanır; paket
    /// siparişte boş adres reddedilmez.</summary>
    public static Result<SaleOrderSpec> CreatePlatform(
        string externalSource,
        string externalRef,
        string serviceType,
        string paymentTiming,
        DateTime? promisedReadyAtUtc,
        string? customerName,
        string? customerPhone,
        string? deliveryAddress,
        string? deliveryNote)
    {
        // Whitespace-only identifiers count as missing; the values are trimmed later, when they
        // are attached to the result.
        if (string.IsNullOrWhiteSpace(externalSource) ||
            string.IsNullOrWhiteSpace(externalRef))
        {
            return Result.Failure<SaleOrderSpec>(
                Error.Validation("Dış sipariş kaynağı ve kimliği zorunludur."));
        }

        // Truncating to 20 characters first means an over-long phone is cut before its digits are
        // counted, so Create's 20-character limit can never fail here.
        string? phone = Truncate(customerPhone, 20);

        // Telefon platform kanalında opsiyonel; bozuksa (rakam dışı/uzunluk) atlanır.
        if (phone is not null)
        {
            int digits = phone.Count(char.IsDigit);

            // These are the same character and 10–15 digit rules Create enforces, but a violation
            // clears the phone instead of failing. For example, "+90 (532) 123-45-67" has 12
            // digits and is kept.
            if (digits < 10 || digits > 15 ||
                phone.Any(static c => !char.IsDigit(c)
                    && c is not (' ' or '(' or ')' or '+' or '-')))
            {
                phone = null;
            }
        }

        // Delivery adresi zorunlu ama platform boş adresle de gönderebilir —
        // doğrulamada "-" ile doldurulur, sonuçta adres boş kalır.
        bool isDelivery = serviceType?.Trim() == "Delivery";
        string? address = isDelivery
            ? Truncate(deliveryAddress, 500) : null;

        // A null customerId cannot trip the empty-Guid check. Name, address and note are already
        // within Create's limits, so any failure can only come from the service type or the
        // payment timing.
        Result<SaleOrderSpec> result = Create(
            serviceType,
            paymentTiming,
            promisedReadyAtUtc,
            customerId: null,
            customerName: Truncate(customerName, 100),
            customerPhone: phone,
            deliveryAddress: isDelivery ? (address ?? "-") : null,
            deliveryNote: Truncate(deliveryNote, 200));

        if (result.IsFailure)
        {
            return result;
        }

        // Replacing the placeholder here lets a delivery order keep a null address, which Create
        // alone would reject.
        return Result.Success(result.Value with
        {
            DeliveryAddress = address,
            ExternalSource = externalSource.Trim(),
            ExternalRef = externalRef.Trim(),
        });
    }

    /// <summary>"Bugün" = işletme saat diliminde YEREL gün.</summary>
    public static DateOnly BusinessDate(DateTime utcNow)
    {
        // A non-UTC kind is relabelled as UTC without shifting the clock value; a Local value is
        // not converted, unlike in Create.
        DateTime utc = utcNow.Kind == DateTimeKind.Utc
            ? utcNow : DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);

        // With the +03 fallback zone, 22:30 UTC becomes 01:30 local time, so the business date is
        // the following day.
        return DateOnly.FromDateTime(
            TimeZoneInfo.ConvertTimeFromUtc(utc, BusinessZone));
    }

    /// <summary>UTC→işletme yerel saati.</summary>
    public static DateTime ToBusinessTime(DateTime utcNow)
    {
        DateTime utc = utcNow.Kind == DateTimeKind.Utc
            ? utcNow : DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);

        return TimeZoneInfo.ConvertTimeFromUtc(utc, BusinessZone);
    }

    // Saat dilimi çözümlemesi: IANA id → Windows id → sabit +03 (DST yok).
    private static TimeZoneInfo ResolveBusinessZone()
    {
        // Candidates are tried in order, and the first id the host's time zone database recognises
        // wins.
        string[] candidates =
        {
            "Europe/Istanbul",
            "Turkey Standard Time",
        };

        foreach (string candidate in candidates)
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(candidate);
            }
            catch (TimeZoneNotFoundException)
            {
            }
            catch (InvalidTimeZoneException)
            {
                // bozuk kayıt: sonraki adaya, sonunda sabit yedeğe.
            }
        }

        // This fallback has a fixed +3 hour offset and no daylight-saving rules.
        return TimeZoneInfo.CreateCustomTimeZone(
            "TR+03", TimeSpan.FromHours(3), "Türkiye", "Türkiye");
    }

    /// <summary>
    /// BusinessDate and ToBusinessTime share this zone, so the lookup cost is paid once.
    /// </summary>
    private static readonly TimeZoneInfo BusinessZone = ResolveBusinessZone();

    /// <summary>Boşsa null; değilse kırpılmış ve en fazla <paramref name="max"/>
    /// karaktere kısaltılmış değer.</summary>
    internal static string? Truncate(string? value, int max)
    {
        // The value is trimmed before it is measured and cut. For example, "  abcdef " with max 3
        // gives "abc", and a whitespace-only value gives null.
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim().Length <= max ? value.Trim() : value.Trim()[..max];
    }

    /// <param name="promisedReadyAtUtc">Yerel zaman gelirse UTC'ye çevrilir;
    /// aksi halde UTC olarak işaretlenir.</param>
    public static Result<SaleOrderSpec> Create(
        string serviceType,
        string paymentTiming,
        DateTime? promisedReadyAtUtc,
        Guid? customerId,
        string? customerName,
        string? customerPhone,
        string? deliveryAddress,
        string? deliveryNote)
    {
        string? serviceTypeValue = serviceType?.Trim();

        if (!SaleServiceTypes.IsOrder(serviceTypeValue))
        {
            return Fail("Servis tipi TakeAway (gel al) veya Delivery (paket) olmalıdır.");
        }

        string? paymentTimingValue = paymentTiming?.Trim();

        if (!SalePaymentTimings.IsKnown(paymentTimingValue))
        {
            return Fail("Ödeme zamanı Prepaid (ön ödeme) veya OnHandover (teslimde ödeme) olmalıdır.");
        }

        // A null customer id is allowed; only an explicit empty Guid is rejected.
        if (customerId == Guid.Empty)
        {
            return Fail("Müşteri kimliği geçersiz.");
        }

        string? name = Clean(customerName);

        if (name?.Length > 100)
        {
            return Fail("Müşteri adı en fazla 100 karakter olabilir.");
        }

        string? phone = Clean(customerPhone);

        if (phone is not null)
        {
            // The character check runs before the digit count, so "12-ab" fails with the character
            // message rather than the digit one.
            if (phone.Length > 20 ||
                phone.Any(static c => !char.IsDigit(c)
                    && c is not (' ' or '(' or ')' or '+' or '-')))
            {
                return Fail("Telefon numarası yalnız rakam, boşluk, +, -, ( ) içerebilir (en fazla 20 karakter).");
            }

            int digits = phone.Count(char.IsDigit);

            if (digits < 10 || digits > 15)
            {
                return Fail("Telefon numarası 10-15 rakam olmalıdır.");
            }
        }

        string? address = Clean(deliveryAddress);

        // Address presence is tested after Clean, so a whitespace-only address counts as missing
        // for delivery.
        if (serviceTypeValue == "Delivery" && address is null)
        {
            return Fail("Paket siparişte teslim adresi zorunludur.");
        }

        // The length check also applies to take-away orders, so an over-long address fails before
        // it would be discarded.
        if (address?.Length > 500)
        {
            return Fail("Teslim adresi en fazla 500 karakter olabilir.");
        }

        string? note = Clean(deliveryNote);

        if (note?.Length > 200)
        {
            return Fail("Teslim notu en fazla 200 karakter olabilir.");
        }

        // Only Local values are converted; Utc and Unspecified values are kept as they are and
        // marked Utc.
        DateTime? utc = promisedReadyAtUtc is null ? null
            : promisedReadyAtUtc.Value.Kind == DateTimeKind.Local
                ? promisedReadyAtUtc.Value.ToUniversalTime()
                : DateTime.SpecifyKind(promisedReadyAtUtc.Value, DateTimeKind.Utc);

        if (serviceTypeValue == "TakeAway")
        {
            address = null;
        }

        // The null-forgiving operators rely on the two known-value checks above. External fields
        // are left null here because only CreatePlatform fills them.
        return Result.Success(new SaleOrderSpec(
            serviceTypeValue!, paymentTimingValue!, utc,
            customerId, name, phone, address, note,
            ExternalSource: null, ExternalRef: null));
    }

    internal static Result<SaleOrderSpec> Fail(string message)
    {
        return Result.Failure<SaleOrderSpec>(Error.Validation(message));
    }

    private static string? Clean(string? value)
    {
        // Unlike Truncate, this never shortens the text, so over-long input becomes a validation
        // failure instead of being cut.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
