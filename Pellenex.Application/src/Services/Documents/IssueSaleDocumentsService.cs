/*
 * Produces the documents for one sale. It loads the sale with its items, payments, cashier and
 * customer, builds a receipt, and decides between receipt and invoice. It then prints a fiscal
 * receipt or reuses an existing one, and for invoices also issues an electronic document. The
 * read-committed unit of work is only read through; it is never committed and is rolled back in
 * the finally block on every path. If the device or the e-document service reports nothing issued,
 * the call still returns a successful Result carrying those flags; only a missing sale returns a
 * failure.
 */
using Pellenex.Application.Abstractions.Documents;
using Pellenex.Application.Abstractions.Fiscal;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Parties;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Documents;

/// <summary>
/// Tamamlanan tahsilat için doğru belge tipini (fatura/fiş) tek noktada verir ve hem ÖKC fiş
/// basımını hem de e-Arşiv/e-Fatura çıkarmayı koordine eder. ÖKC adaptörü ve e-belge servisi
/// birbirini görmez.
///
/// <para><see cref="InvoiceRequirementPolicy"/> sonucuna göre her satışın düşeceği belge
/// (<c>Receipt</c> vs <c>Invoice</c>) belirlenir; fişe yalnız
/// <c>PaymentMethodDef.AffectsFiscalReceipt</c> işaretli ödeme yöntemlerinin adları verilir.</para>
/// </summary>
public sealed class IssueSaleDocumentsService(
    IUnitOfWork uow,
    ISaleRepository sales,
    ISaleItemRepository items,
    IPaymentRepository payments,
    IUserRepository users,
    ICustomerRepository customers,
    IFiscalDevice fiscal,
    IElectronicDocumentService eDoc,
    ILogger<IssueSaleDocumentsService> logger,
    IPaymentMethodRepository paymentMethods)
{
    private readonly IUnitOfWork _uow = uow;
    private readonly ISaleRepository _sales = sales;
    private readonly ISaleItemRepository _items = items;
    private readonly IPaymentRepository _payments = payments;
    private readonly IUserRepository _users = users;
    private readonly ICustomerRepository _customers = customers;
    private readonly IFiscalDevice _fiscal = fiscal;
    private readonly IElectronicDocumentService _eDoc = eDoc;
    private readonly ILogger<IssueSaleDocumentsService> _logger = logger;
    private readonly IPaymentMethodRepository _paymentMethods = paymentMethods;

    public async Task<Result<SaleDocumentResult>> ExecuteAsync(Guid saleId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var sale = await _sales.GetByIdAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null)
            {
                return Result.Failure<SaleDocumentResult>(Error.NotFound("Satış"));
            }

            var items = await _items.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
            var payments = await _payments.ListBySaleAsync(saleId, ct).ConfigureAwait(false);

            // Fişe yalnız mali fişi etkileyen ödeme yöntemlerinin adları verilir.
            var paymentIds = payments.Where(p => p.PaymentMethodId.HasValue)
                                     .Select(p => p.PaymentMethodId!.Value)
                                     .ToHashSet();
            // All payment methods are loaded and filtered in memory. A method keeps its name in
            // the map only if some payment of this sale uses it and it is flagged to affect the
            // fiscal receipt. Payments without a method id, or with an unflagged method, get no
            // name.
            var methods = await _paymentMethods.ListAsync(ct).ConfigureAwait(false);
            var paymentMethodNames = methods
                .Where(m => paymentIds.Contains(m.Id) && m.AffectsFiscalReceipt)
                .ToDictionary(m => m.Id, m => m.Name);

            // A missing cashier leaves the name null rather than failing the call.
            var cashier = await _users.GetByIdAsync(sale.CashierId, ct).ConfigureAwait(false);
            var cashierName = cashier?.FullName;

            var customerHasTaxId = false;
            // The tax-id flag is true only when the sale has a customer, that customer is found,
            // and its TaxNo holds non-whitespace text. The flag drives both the invoice rule and
            // the e-document kind below.
            if (sale.CustomerId is { } cid)
            {
                var c = await _customers.GetByIdAsync(cid, ct).ConfigureAwait(false);
                customerHasTaxId = !string.IsNullOrWhiteSpace(c?.TaxNo);
            }

            var receipt = ReceiptBuilder.Build(sale, items, payments, cashierName, paymentMethodNames);

            // A sale without ClosedAtUtc falls back to its opening time, and that date picks the
            // year's threshold. Example without a tax id: a total of 10,000 in 2025 exceeds 9,900
            // and becomes Invoice, while the same total in 2026 stays under 12,000 and becomes
            // Receipt.
            var docDateUtc = sale.ClosedAtUtc ?? sale.OpenedAtUtc;
            var docType = InvoiceRequirementPolicy.Evaluate(
                sale.GrandTotal, customerHasTaxId, docDateUtc);

            // Sale zaten ÖKC tarafından numaralandırılmışsa aynı fiş ikinci kez basılmaz;
            // mevcut numara döndürülür.
            FiscalReceiptResult fiscal;
            // The result is rebuilt from the stored numbers and marked successful. Its message
            // includes the Z number only when one is stored.
            if (!string.IsNullOrEmpty(sale.FiscalReceiptNo))
            {
                fiscal = new FiscalReceiptResult(
                    true,
                    sale.FiscalReceiptNo,
                    sale.FiscalZNo,
                    sale.FiscalZNo is null
                        ? $"ÖKC fiş no {sale.FiscalReceiptNo}"
                        : $"ÖKC fiş no {sale.FiscalReceiptNo}, Z {sale.FiscalZNo}");
            }
            else
            {
                // The receipt built above is passed here and, for invoices, to the e-document
                // service as well.
                fiscal = await _fiscal.PrintFiscalReceiptAsync(receipt, ct).ConfigureAwait(false);
            }

            var eDocIssued = false;
            string? eDocKind = null;
            string? eDocMessage = null;
            if (docType == FiscalDocumentType.Invoice)
            {
                // A customer with a tax id gets EFatura, and an invoice caused only by exceeding
                // the threshold gets EArsiv. For a Receipt the e-document fields stay false and
                // null.
                var kind = customerHasTaxId ? ElectronicDocumentKind.EFatura : ElectronicDocumentKind.EArsiv;
                eDocKind = kind.ToString();
                var eDocResult = await _eDoc.IssueAsync(receipt, kind, ct).ConfigureAwait(false);
                eDocIssued = eDocResult.Issued;
                eDocMessage = eDocResult.Message;
            }

            _logger.LogInformation(
                "Belge orkestrasyonu: Sale {Number} → {DocType}; mali fiş={Fiscal}; e-belge={EDoc}",
                sale.Number, docType, fiscal.Success, eDocIssued);

            return Result.Success(new SaleDocumentResult(
                docType.ToString(),
                fiscal.Success, fiscal.Message,
                eDocIssued, eDocKind, eDocMessage));
        }
        finally
        {
            // Rollback runs on every exit, success included, because this method never commits.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}

/// <summary>Belge orkestrasyonunun kullanıcıya gösterilecek özeti.</summary>
public sealed record SaleDocumentResult(
    string DocumentType,
    bool FiscalReceiptIssued,
    string FiscalMessage,
    bool ElectronicDocumentIssued,
    string? ElectronicDocumentKind,
    string? ElectronicDocumentMessage);
