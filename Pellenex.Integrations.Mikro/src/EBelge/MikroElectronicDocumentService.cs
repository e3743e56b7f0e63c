/*
 * Reports the status of a receipt's e-document by reading the sale's Mikro export record rather
 * than producing a document. IssueAsync checks the branch's Mikro settings, finds the sale by
 * receipt number, then maps the export's EdocState to a result. With no open transaction it begins
 * a read-committed one and always rolls it back.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Documents;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Sales;
using Pellenex.Integrations.Mikro.Persistence;
using Pellenex.Integrations.Mikro.Settings;

namespace Pellenex.Integrations.Mikro.EBelge;

/// <summary>
/// Kurulumda seçildiyse resmi e-Belge'yi Mikro üzerinden üretir.
/// Pellenex, Mikro'nun hazırladığı fatura/irsaliyenin üretilme DURUMUNU izler — tam bir e-Fatura/
/// e-Arşiv/e-İrsaliye modülü DEĞİLDİR (zarf/XML/imza üretmez).
/// </summary>
public sealed class MikroElectronicDocumentService : IElectronicDocumentService
{
    private readonly IUnitOfWork _uow;
    private readonly MikroStore _store;
    private readonly ISecretProtector _protector;
    private readonly IPosSession _session;
    private readonly ISaleRepository _sales;

    public MikroElectronicDocumentService(IUnitOfWork uow, MikroStore store, ISecretProtector protector, IPosSession session, ISaleRepository sales)
    {
        _uow = uow;
        _store = store;
        _protector = protector;
        _session = session;
        _sales = sales;
    }

    // Aktifliği çalışma anındaki ayara bakar; kurulum yoksa IssueAsync "yapılandırılmamış" döner.
    public bool IsConfigured => true;

    /// <summary>
    /// If reading Transaction throws InvalidOperationException, that counts as no open transaction.
    /// </summary>
    private bool HasTransaction()
    {
        try { _ = _uow.Transaction; return true; }
        catch (InvalidOperationException) { return false; }
    }

    public async Task<ElectronicDocumentResult> IssueAsync(SaleReceipt receipt, ElectronicDocumentKind kind, CancellationToken ct = default)
    {
        // ownTx marks that this call began the transaction, so the finally block rolls back only
        // its own transaction and leaves a caller's open.
        var ownTx = !HasTransaction();
        if (ownTx) await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // A null settings row, a disabled integration or EbelgeMikro off all return the
            // unconfigured result.
            var s = await _store.GetSettingsAsync(_session.BranchId, _protector, ct).ConfigureAwait(false);
            if (s is null || !s.Enabled || !s.EbelgeMikro)
                return new ElectronicDocumentResult(false, null, "e-Belge entegratörü yapılandırılmamış (Mikro üzerinden e-Belge kapalı).");

            // A missing sale and a sale without an export row both give the not-queued result.
            var sale = await _sales.GetByNumberAsync(receipt.Number, ct).ConfigureAwait(false);
            var export = sale is null ? null : await _store.GetSaleExportAsync(sale.Id, ct).ConfigureAwait(false);
            if (export is null)
                return new ElectronicDocumentResult(false, null, "Satış Mikro gönderim kuyruğunda değil.");

            // "tamamlandi" succeeds with EdocNo, or EdocEttn when EdocNo is null; any other
            // unlisted state, including null, means not yet requested.
            return export.EdocState switch
            {
                "tamamlandi" => new ElectronicDocumentResult(true, export.EdocNo ?? export.EdocEttn, "e-Belge tamamlandı."),
                "istendi" or "gonderildi" => new ElectronicDocumentResult(false, null, $"e-Belge Mikro üzerinden işlemde ({export.EdocState})."),
                "hata" => new ElectronicDocumentResult(false, null, "e-Belge hatası: " + (export.EdocError ?? "ayrıntı yok")),
                _ => new ElectronicDocumentResult(false, null,
                    "e-Belge henüz istenmedi; satış Mikro'ya gönderilirken (fatura gerekiyorsa) otomatik istenir ya da satış detayından 'Fatura kes' verilir."),
            };
        }
        finally
        {
            // CancellationToken.None keeps an already cancelled ct from interrupting the rollback.
            if (ownTx) await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
