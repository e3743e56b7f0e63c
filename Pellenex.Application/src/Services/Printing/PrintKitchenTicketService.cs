using Pellenex.Application.Abstractions.Printing;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Printing;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Mutfak fişi baytlarını üretir ve istasyon yazıcısına basar. Yazıcı yoksa ya da basım
/// başarısız olursa çağırana istisna fırlatılmaz; durum log'lanır ve sipariş KDS ekranında
/// görünmeye devam eder.
/// </summary>
public sealed class PrintKitchenTicketService
{
    private readonly IReceiptTransportFactory _transports;
    private readonly ReceiptTemplateStore _templates;
    private readonly ILogger<PrintKitchenTicketService> _logger;

    public PrintKitchenTicketService(
        IReceiptTransportFactory transports,
        ReceiptTemplateStore templates,
        ILogger<PrintKitchenTicketService> logger)
    {
        _transports = transports;
        _templates = templates;
        _logger = logger;
    }

    /// <summary>
    /// Fişi verilen yazıcıya basar. <paramref name="tableName"/> önceden çözülmüş masa/hesap
    /// etiketi metnidir. Asla throw etmez; yazıcı yoksa ya da hata olursa log'lar ve
    /// <c>false</c> döner.
    /// </summary>
    public async Task<bool> TryPrintAsync(
        Printer? printer,
        KitchenTicket ticket,
        IReadOnlyList<KitchenTicketItem> items,
        string tableName,
        CancellationToken ct = default)
    {
        // A missing printer is logged only at Debug level, because kitchen tickets are allowed to
        // go without a printer.
        if (printer is null)
        {
            _logger.LogDebug("Mutfak yazıcısı tanımlı değil (şube {BranchId}) — fiş {Number} yalnız KDS ekranında görünecek.", ticket.BranchId, ticket.Number);
            return false;
        }

        try
        {
            ReceiptTemplate template = await _templates.GetAsync(ReceiptTemplateType.Kitchen, printer.WidthChars, ct).ConfigureAwait(false);
            // BuildPayloadAsync and BuildVoidPayload use the same EscPosOptions. Change all three
            // together, or printed bytes will differ from built payloads.
            var payload = EscPosEncoder.Encode(KitchenTicketLayout.Build(ticket, items, tableName, template), new EscPosOptions(13, 4, true));
            var transport = _transports.Create(printer.Transport, printer.Target, printer.Port);
            // The success log runs only after SendAsync completes. Any failure before that point
            // skips it and returns false.
            await transport.SendAsync(payload, ct).ConfigureAwait(false);
            _logger.LogInformation("Mutfak fişi {Number} basıldı ({Printer} · {Transport} {Target}).", ticket.Number, printer.Name, printer.Transport, printer.Target);
            return true;
        }
        catch (PrinterTransportException ex)
        {
            // Yazıcıya ulaşılamadı ya da gönderim sırasında bağlantı koptu — uyarı log'lanır,
            // çağıran etkilenmez.
            _logger.LogWarning(ex, "Mutfak fişi {Number} basılamadı ({Printer}). Sipariş KDS ekranında görünmeye devam ediyor.", ticket.Number, printer.Name);
            // Both failure paths return the same false as a missing printer, so the caller can't
            // tell why nothing was printed.
            return false;
        }
        catch (Exception ex)
        {
            // Beklenmedik hata (şablon, kodlama vb.) — hata olarak log'lanır, yine de
            // çağırana fırlatılmaz.
            _logger.LogError(ex, "Mutfak fişi {Number} basılırken beklenmedik hata ({Printer}).", ticket.Number, printer.Name);
            // Exception also catches OperationCanceledException, so cancelling ct is logged as an
            // error and returns false instead of being thrown.
            return false;
        }
    }

    /// <summary>
    /// Mutfak fişi baytlarını üretir (basmaz). Yazıcı yoksa 42 karakter genişlik kullanılır;
    /// <paramref name="activeTransaction"/> ise şube için etkin şablon okunur.
    /// </summary>
    public async Task<byte[]> BuildPayloadAsync(
        Printer? printer,
        KitchenTicket ticket,
        IReadOnlyList<KitchenTicketItem> items,
        string tableName,
        int copyNumber = 0,
        string? reprintReason = null,
        bool activeTransaction = false,
        CancellationToken ct = default)
    {
        // The fallback of 42 matches the ReceiptLayoutOptions default width. This method has no
        // try/catch, so template and encoding errors reach the caller.
        int width = printer?.WidthChars ?? 42;
        // The active-transaction path looks the template up by the ticket's BranchId. The other
        // path uses the same width-only lookup as TryPrintAsync.
        ReceiptTemplate template = activeTransaction
            ? await _templates.GetForActiveTransactionAsync(ticket.BranchId, ReceiptTemplateType.Kitchen, width, ct).ConfigureAwait(false)
            : await _templates.GetAsync(ReceiptTemplateType.Kitchen, width, ct).ConfigureAwait(false);
        return EscPosEncoder.Encode(KitchenTicketLayout.Build(ticket, items, tableName, template, copyNumber, reprintReason), new EscPosOptions(13, 4, true));
    }

    /// <summary>
    /// İptal fişi baytlarını üretir (basmaz). Yazıcı yoksa 42 karakter genişlik kullanılır.
    /// </summary>
    public byte[] BuildVoidPayload(
        Printer? printer,
        KitchenTicket ticket,
        IReadOnlyList<KitchenTicketItem> items,
        string tableName,
        string reason,
        string? actorName,
        DateTime atUtc)
    {
        int width = printer?.WidthChars ?? 42;
        // The void layout takes the width directly and is built without a template lookup.
        return EscPosEncoder.Encode(KitchenTicketLayout.BuildVoid(ticket, items, tableName, reason, actorName, atUtc, width), new EscPosOptions(13, 4, true));
    }
}
