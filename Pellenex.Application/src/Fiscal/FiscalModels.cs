using System;
using Pellenex.Domain.Fiscal;
using Pellenex.Fiscal.Contracts;

namespace Pellenex.Application.Fiscal;

/// <summary>Açık (tamamlanmamış) fiskleşme kuyruğu satırı.</summary>
public sealed record FiscalOpenTransaction(
    Guid TransactionId,
    FiscalTransactionStatus Status,
    Guid BasketId,
    long TotalKurus,
    int Attempts,
    DateTime CreatedAtUtc,
    string? Error,
    Guid? SaleId,
    FiscalBasket Basket,
    string Kind = "Sale",
    Guid? TargetSaleId = null,
    string Channel = "Agent",
    string? TsmStatus = null,
    string? TsmOrderName = null,
    int? TsmOrderNo = null);

/// <summary>Bayinin son bildirdiği ÖKC cihaz durumu (FiscalDevice anlık görüntüsü)
/// + ÖKC imza anahtarı doğrulama durumu (Yönetim › ÖKC ekranı gösterir).</summary>
public sealed record FiscalDeviceStatus(
    Guid TerminalId,
    string FiscalMode,
    FiscalDeviceInfo Device,
    FiscalAgentKeyStatus? AgentKey = null);

/// <summary>
/// Bir bayinin ÖKC Agent imza anahtarı doğrulama durumu (TOFU'nun yönetim tarafı):
/// onaylı parmak izi, onay bekleyen farklı anahtar, ya da henüz anahtarsız (eski agent — geriye dönük uyum).
/// Pending doluysa o bayiden gelen ÖKC sonuçları kabul edilmez; yönetici onaylayana kadar bekler.
/// </summary>
public sealed record FiscalAgentKeyStatus(
    string State,                         // Approved | Pending | None
    string? ApprovedFingerprint,
    string? PendingFingerprint,
    string? Message)
{
    /// <summary>
    /// These three strings are the only values From ever puts in State.
    /// </summary>
    public const string Approved = "Approved";
    public const string Pending = "Pending";
    public const string None = "None";
    public const string NotApprovedMessage = "ÖKC imza anahtarı onaylanmadı";

    /// <summary>
    /// Whitespace-only keys count as absent. Both fingerprints are computed first, so a Pending
    /// status still carries the approved fingerprint when one exists.
    /// </summary>
    public static FiscalAgentKeyStatus From(FiscalDevice d)
    {
        var approved = string.IsNullOrWhiteSpace(d.AgentPublicKey)
            ? null : FiscalResultSigning.Fingerprint(d.AgentPublicKey!);
        var pending = string.IsNullOrWhiteSpace(d.AgentPublicKeyPending)
            ? null : FiscalResultSigning.Fingerprint(d.AgentPublicKeyPending!);

        // A pending key wins over an approved one. The message tells a first key awaiting approval
        // (no approved fingerprint) apart from a changed key.
        if (pending is not null)
        {
            return new FiscalAgentKeyStatus(Pending, approved, pending,
                approved is null
                    ? $"{NotApprovedMessage}: yönetici Yönetim › ÖKC ekranından parmak izini ({pending}) doğrulayıp onaylamalı; onaylanana kadar ÖKC sonuçları kabul edilmez."
                    : $"ÖKC Agent'ının imza anahtarı değişmiş (yeni parmak izi {pending}); yönetici onaylayana kadar yeni Agent'ın sonuçları kabul edilmez.");
        }

        // Approved carries no message. None means neither key is set, and it still gets a warning
        // saying results are taken unsigned.
        return approved is not null
            ? new FiscalAgentKeyStatus(Approved, approved, null, null)
            : new FiscalAgentKeyStatus(None, null, null,
                $"{NotApprovedMessage}: eski Agent, sonuçlar imzasız kabul ediliyor. Agent'ı güncelleyin.");
    }
}
