/*
 * Builds printer-ready ESC/POS bytes for one sale's receipt. The service loads the receipt and
 * snaps the width to a supported value. It then picks the sale template for that width and merges
 * the optional business profile header with configured defaults. Finally ReceiptLayoutEngine lays
 * out the lines and EscPosEncoder encodes them.
 */
using Pellenex.Application.Abstractions.Printing;
using Pellenex.Application.Services.Sales;
using Pellenex.Application.Services.Setup;
using Pellenex.Domain.Printing;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Options;

namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Satış fişi için yazıcıya hazır ham ESC/POS baytlarını üretir. Fiş genişliği
/// render öncesi desteklenen değerlerle kısıtlanır.
/// </summary>
public sealed class BuildSaleReceiptBytesService
{
    private const int DefaultWidth = 42;

    private static readonly int[] SupportedWidths = [32, 42];

    private readonly GetSaleReceiptService _receipts;
    private readonly ReceiptTemplateStore _templates;
    private readonly ReceiptPrintOptions _options;
    private readonly BusinessProfileService? _profile;

    public BuildSaleReceiptBytesService(
        GetSaleReceiptService receipts,
        ReceiptTemplateStore templates,
        IOptions<ReceiptPrintOptions> options,
        BusinessProfileService? profile = null)
    {
        _receipts = receipts;
        _templates = templates;
        _options = options.Value;
        _profile = profile;
    }

    public async Task<Result<byte[]>> ExecuteAsync(
        Guid saleId, int widthChars, CancellationToken ct = default)
    {
        var receipt = await _receipts.ExecuteAsync(saleId, ct).ConfigureAwait(false);

        // A failed receipt lookup is returned with its own error, and no template or profile is
        // loaded.
        if (receipt.IsFailure)
        {
            return Result.Failure<byte[]>(receipt.Error);
        }

        // Unsupported widths fall back to 42 instead of failing. A request for 48 prints at 42,
        // while 32 is kept.
        var width = SupportedWidths.Contains(widthChars) ? widthChars : DefaultWidth;
        var template = await _templates.GetAsync(ReceiptTemplateType.Sale, width, ct).ConfigureAwait(false);
        // Without a profile service the header stays null, and the configured options supply the
        // name.
        var businessHeader = _profile is null
            ? null
            : await _profile.GetReceiptHeaderAsync(ct).ConfigureAwait(false);

        // Address and phone are taken from the profile only when it also gives a name. When that
        // name is null, the configured name is used and both fields stay empty.
        var layout = new ReceiptLayoutOptions(
            width,
            BusinessName: businessHeader?.Name ?? _options.BusinessName,
            Footer: _options.Footer,
            BusinessAddress: businessHeader?.Name is null ? null : businessHeader.Address,
            BusinessPhone: businessHeader?.Name is null ? null : businessHeader.Phone);

        var lines = ReceiptLayoutEngine.Build(receipt.Value, template, layout);
        // Four feed lines and a cut are fixed here for every sale receipt.
        var bytes = EscPosEncoder.Encode(
            lines,
            new EscPosOptions(CodePage: 13, FeedLines: 4, Cut: true));

        return Result.Success(bytes);
    }
}
