/*
 * Chooses the server certificate for each TLS handshake by SNI. A single public certificate, bound
 * to one hostname, is served only while it is installed, not suspended and inside its validity
 * window; every other case gets the fallback given to the constructor. TryInstall validates a
 * candidate and swaps it in, ClearPublic removes it, and PublicSuspended turns it off without
 * removing it. Each of these raises Changed when the visible state changes.
 */
using System.Formats.Asn1;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Pellenex.Api.LanCert;

/// <summary>
/// Sunucu sertifikası taşıyıcısı; SNI üzerinden <see cref="Select"/> — başlangıçta fallback,
/// açık sertifika kurulduğunda, kaldırıldığında ya da askıya alındığında <see cref="Changed"/> tetiklenir.
/// </summary>
public sealed class CertHolder : IDisposable
{
    public event Action? Changed;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<X509Certificate2, X509Certificate2Collection, bool> _chainValidator;
    private readonly SslStreamCertificateContext _fallbackContext;
    /// <summary>
    /// Certificate, prebuilt context and lowercased hostname live in one record, so replacing this
    /// single reference switches all three at once. Volatile makes readers on handshake threads see
    /// the latest swap.
    /// </summary>
    private volatile PublicEntry? _public;
    private volatile bool _suspended;

    public CertHolder(X509Certificate2 fallback, Func<DateTimeOffset>? now = null, Func<X509Certificate2, X509Certificate2Collection, bool>? chainValidator = null)
    {
        Fallback = fallback;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _chainValidator = chainValidator ?? DefaultChainValidator;
        // The fallback context is built once, with the offline flag set, and reused for every
        // handshake that does not match the public entry.
        _fallbackContext = SslStreamCertificateContext.Create(fallback, null, true);
    }

    public X509Certificate2 Fallback { get; }

    public X509Certificate2? PublicCertificate => _public?.Cert;
    public string? PublicHostname => _public?.Hostname;
    public bool PublicSuspended
    {
        get => _suspended;
        set
        {
            // Only a real change raises Changed, so setting the same value twice notifies once.
            if (_suspended != value)
            {
                _suspended = value;
                Changed?.Invoke();
            }
        }
    }

    public TlsMode Mode => IsPublicUsable(_public) ? TlsMode.Public : TlsMode.SelfSigned;

    /// <summary>Aktif açık TLS sertifikasının NotAfter tarihi (UTC); yoksa <c>null</c>.</summary>
    public DateTime? PublicNotAfterUtc => _public?.Cert.NotAfter.ToUniversalTime();

    /// <summary>Aktif açık TLS sertifikasının NotBefore tarihi (UTC); yoksa <c>null</c>.</summary>
    public DateTime? PublicNotBeforeUtc => _public?.Cert.NotBefore.ToUniversalTime();

    private bool IsPublicUsable(PublicEntry? e)
    {
        if (e is null || _suspended)
        {
            return false;
        }
        var now = _now().UtcDateTime;
        // NotBefore is inclusive and NotAfter exclusive. With NotAfter at 12:00 UTC, a check at
        // 11:59 passes and one at 12:00 falls back to the self-signed mode.
        return now >= e.Cert.NotBefore.ToUniversalTime() && now < e.Cert.NotAfter.ToUniversalTime();
    }

    private bool Matches(PublicEntry? e, string? sni)
        => e is not null
            && sni is not null
            && IsPublicUsable(e)
            && string.Equals(sni, e.Hostname, StringComparison.OrdinalIgnoreCase);

    public X509Certificate2 Select(string? sni)
    {
        // The field is read once, so the match test and the returned certificate come from the
        // same entry even if TryInstall or ClearPublic runs at the same moment.
        var e = _public;
        return Matches(e, sni) ? e!.Cert : Fallback;
    }

    public SslStreamCertificateContext SelectContext(string? sni)
    {
        var e = _public;
        return Matches(e, sni) ? e!.Context : _fallbackContext;
    }

    /// <summary>Açık sertifikayı kur; başarısızlıkta mevcut sertifika bırakılır.</summary>
    public bool TryInstall(X509Certificate2 leafWithKey, X509Certificate2Collection intermediates, string expectedHostname, out string error)
    {
        error = string.Empty;
        // The checks run in this order, and the first failure returns false with its message. The
        // installed entry is left untouched.
        if (!LanHostnamePolicy.IsValidHostname(expectedHostname))
        {
            error = "Beklenen ana makine adı geçersiz.";
            return false;
        }
        if (!leafWithKey.HasPrivateKey)
        {
            error = "Sertifikanın özel anahtarı yok.";
            return false;
        }

        var sans = ReadDnsNames(leafWithKey);
        // ReadDnsNames appends a marker entry when any non-DNS SAN is present, so such a
        // certificate always fails here. For example, one DNS name plus an IP entry yields two
        // items.
        if (sans.Count != 1 || !string.Equals(sans[0], expectedHostname, StringComparison.OrdinalIgnoreCase))
        {
            error = "Sertifika SAN listesi yalnız atanmış adı içermeli.";
            return false;
        }
        var now = _now().UtcDateTime;
        if (now < leafWithKey.NotBefore.ToUniversalTime() || now >= leafWithKey.NotAfter.ToUniversalTime())
        {
            error = "Sertifika tarih aralığı geçerli değil.";
            return false;
        }
        if (!_chainValidator(leafWithKey, intermediates))
        {
            error = "Sertifika zinciri güvenilir köke kurulamadı.";
            return false;
        }

        var context = SslStreamCertificateContext.Create(leafWithKey, intermediates, true);
        // The hostname is stored lowercased, so PublicHostname reports "host.lan" for an expected
        // "Host.Lan". Matches still compares case-insensitively.
        Interlocked.Exchange(ref _public, new PublicEntry(leafWithKey, context, expectedHostname.ToLowerInvariant()));
        Changed?.Invoke();
        return true;
    }

    /// <summary>Açık sertifikayı kaldırır; <see cref="SelectContext"/> ve yeni el sıkışmaları fallback'e döner.</summary>
    public void ClearPublic()
    {
        // Exchange returns the old entry, so Changed fires only when an entry was actually
        // removed.
        var prev = Interlocked.Exchange(ref _public, null);
        if (prev is not null)
        {
            Changed?.Invoke();
        }
    }

    private sealed record PublicEntry(X509Certificate2 Cert, SslStreamCertificateContext Context, string Hostname);

    /// <summary>Leafteki gerçek DNS adları; başka türde SAN girdisi varsa işaretli döner.</summary>
    public static IReadOnlyList<string> ReadDnsNames(X509Certificate2 cert)
    {
        var names = new List<string>();
        var hasExtras = false;
        foreach (var extension in cert.Extensions)
        {
            if (extension.Oid?.Value != "2.5.29.17")
            {
                continue;
            }
            var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER)
                .ReadSequence();
            while (reader.HasData)
            {
                var tag = reader.PeekTag();
                // Context-specific tag 2 is the dNSName choice of a GeneralName, read as an
                // IA5String. Every other choice is skipped whole with ReadEncodedValue and only
                // flagged.
                if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 2)
                {
                    names.Add(reader.ReadCharacterString(UniversalTagNumber.IA5String, tag));
                    continue;
                }
                hasExtras = true;
                reader.ReadEncodedValue();
            }
        }
        if (hasExtras)
        {
            names.Add("*ek-san*");
        }
        return names;
    }

    private static bool DefaultChainValidator(X509Certificate2 leaf, X509Certificate2Collection extra)
    {
        // Revocation is not checked. The intermediates go into ExtraStore so that Build can link
        // the leaf to a root trusted by the machine.
        using var chain = new X509Chain { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } };
        chain.ChainPolicy.ExtraStore.AddRange(extra);
        return chain.Build(leaf);
    }

    public void Dispose()
    {
        _public?.Cert.Dispose();
    }
}
