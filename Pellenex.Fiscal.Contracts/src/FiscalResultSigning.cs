using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Pellenex.Fiscal.Contracts;

/// <summary>
/// Agent, tamamlanan her fiş sonucunu imzalar; sunucu accept etmeden önce doğrular.
/// İmza ECDSA P-256 ile atılır; doğrulama yalnız public key ile yapılır.
/// </summary>
public static class FiscalResultSigning
{
    /// <summary>
    /// Version tag on Signature; Verify rejects any value not starting with it.
    /// </summary>
    public const string Prefix = "v1.";

    /// <summary>Alan sırasını açık tutar: bu sıra DEĞİŞİRSE imzalı eski fişler doğrulanamaz
    /// (imza = JSON değil bu string'in hash'i; raw alanı ham json string'i hashlenir).</summary>
    public static byte[] CanonicalPayload(FiscalResult r)
    {
        var sb = new StringBuilder("PellenexFiscalResult/1;");
        // Length prefixes keep fields unambiguous: null becomes "-;" and "a;b" becomes "3:a;b;",
        // so a separator inside a value cannot shift later fields.
        void F(string? v) => sb.Append(v is null ? "-;" : v.Length + ":" + v + ";");

        F(r.TransactionId.ToString("D"));
        F(r.BasketId.ToString("D"));
        F(r.Status.ToString());
        F(r.Message);
        F(r.RawJson is null ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(r.RawJson))));
        F(r.Simulated ? "1" : "0");
        F(r.ReceiptNo);
        F(r.ZNo);
        F(r.EkuNo);
        F(r.DeviceSerialNo);
        F(r.DocumentUuid);
        F(r.TotalKurus?.ToString(CultureInfo.InvariantCulture));
        // Kısmi-ödeme alanları: belirsizlik bayrağı ve ödeme satırları da imzayla bağlanır.
        F(r.Uncertain ? "1" : "0");
        // Null Payments signs the same as an empty list, as count "1:0;".
        var pays = r.Payments ?? Array.Empty<FiscalPaymentResult>();
        F(pays.Count.ToString(CultureInfo.InvariantCulture));
        foreach (var p in pays)
        {
            F(p.Type.ToString());
            F(p.AmountKurus.ToString(CultureInfo.InvariantCulture));
            F(p.PaymentNo?.ToString(CultureInfo.InvariantCulture));
            F(p.OperatorCode);
            F(p.BankName);
            F(p.AuthCode);
            F(p.Rrn);
        }
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>Sonucu imzalar → Signature = v1.Base64(IEEE P1363).</summary>
    public static FiscalResult Sign(FiscalResult result, ECDsa key)
    {
        // Signature is cleared first so Sign and Verify hash the same payload, even when
        // re-signing.
        var unsigned = result with { Signature = null };
        var sig = key.SignData(CanonicalPayload(unsigned), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return result with { Signature = Prefix + Convert.ToBase64String(sig) };
    }

    public static bool Verify(FiscalResult result, string publicKeyBase64)
    {
        // A missing key, a missing signature or a wrong prefix fails without throwing.
        if (string.IsNullOrWhiteSpace(publicKeyBase64) || string.IsNullOrWhiteSpace(result.Signature)
            || !result.Signature.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        // Bad Base64, a malformed key or a wrong-length signature yields false rather than an
        // exception.
        try
        {
            var sig = Convert.FromBase64String(result.Signature[Prefix.Length..]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return ecdsa.VerifyData(CanonicalPayload(result with { Signature = null }), sig,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Kabul öncesi anahtar geçerlilik (format) kontrolü.</summary>
    public static bool IsValidPublicKey(string publicKeyBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64))
            return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            // Only the key size is checked, so any 256-bit curve passes.
            return ecdsa.KeySize == 256; // P-256
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>UI'da parmak izi gösterimi (güven: kurulumda hem agent'ta hem sunucuda aynı olmalı).</summary>
    public static string Fingerprint(string publicKeyBase64)
    {
        try
        {
            // First 8 bytes of the SHA-256 of the key bytes, giving 16 hex characters.
            return Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKeyBase64)), 0, 8);
        }
        catch (FormatException)
        {
            // Non-Base64 input shows "?" rather than throwing.
            return "?";
        }
    }
}
