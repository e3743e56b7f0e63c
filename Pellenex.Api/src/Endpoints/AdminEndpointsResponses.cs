/*
 * Immutable records shape a receipt preview response, holding a character width, styled text
 * lines, and indexed blocks that each carry their own line list.
 */
namespace Pellenex.Api.Endpoints;

public sealed record ReceiptPreviewResponse(int WidthChars, List<PreviewLineDto> Lines, List<PreviewBlockDto> Blocks);

public sealed record PreviewLineDto(string Text, string Align, bool Bold, bool DoubleHeight);

public sealed record PreviewBlockDto(
    int Index,
    string Type,
    bool Visible,
    string Align,
    bool Bold,
    bool DoubleHeight,
    int Indent,
    string? Value,
    List<PreviewLineDto> Lines);
