using System;
using System.Collections.Generic;
using Pellenex.Application.Abstractions.Printing;

namespace Pellenex.Application.Services.Printing;

/// <summary>
/// ESC/POS kodlayıcı seçenekleri (kod sayfası, besleme satırı, kesim).
/// </summary>
public sealed record EscPosOptions(
    byte CodePage = 13,
    int FeedLines = 4,
    bool Cut = true);

/// <summary>
/// <see cref="PrintLine"/> akışını ESC/POS baytlarına dönüştürür.
/// Tek giriş noktası <see cref="Encode"/>.
/// </summary>
public static class EscPosEncoder
{
    private const byte ESC = 0x1b;
    private const byte GS = 0x1d;
    private const byte LF = 0x0a;

    /// <summary>
    /// Yazıcıyı başlatır ve kod sayfasını seçer; metin <c>TurkishCharMap</c> ile kodlanır,
    /// sonda besleme ve isteğe bağlı kesim eklenir.
    /// </summary>
    public static byte[] Encode(IReadOnlyList<PrintLine> lines, EscPosOptions options)
    {
        // ESC @ resets printer state, so the code page has to be selected after it.
        var buffer = new List<byte>(1024);

        // başlat
        buffer.AddRange(new byte[] { ESC, (byte)'@' });
        // kod sayfasını ayarla
        buffer.AddRange(new byte[] { ESC, (byte)'t', options.CodePage });

        foreach (var line in lines)
        {
            // Left alignment is the state after ESC @, so it needs no command. Every style set
            // here is reset after the line feed, so no style carries over to the next line.
            if (line.Align != PrintAlign.Left)
            {
                buffer.AddRange(new[] { ESC, (byte)'a', AlignByte(line.Align) });
            }

            if (line.Bold)
            {
                buffer.AddRange(new[] { ESC, (byte)'E', (byte)1 });
            }

            if (line.DoubleHeight)
            {
                buffer.AddRange(new[] { GS, (byte)'!', (byte)0x01 });
            }

            // Barkod varsa metin yerine barkod yazılır
            var barcode = line.Barcode;
            // When a line has a barcode, its text is not printed.
            if (barcode is not null)
            {
                AppendBarcode(buffer, barcode);
            }
            else
            {
                buffer.AddRange(TurkishCharMap.Encode(line.Text));
            }

            // LF prints the buffered line, so the style resets must come after it to apply to that
            // line.
            buffer.Add(LF);

            if (line.DoubleHeight)
            {
                buffer.AddRange(new[] { GS, (byte)'!', (byte)0x00 });
            }

            if (line.Bold)
            {
                buffer.AddRange(new[] { ESC, (byte)'E', (byte)0 });
            }

            if (line.Align != PrintAlign.Left)
            {
                buffer.AddRange(new[] { ESC, (byte)'a', (byte)0 });
            }
        }

        // ESC d takes a single byte, so the count is clamped to 0..255, and 0 sends no feed
        // command.
        var feedLines = Math.Clamp(options.FeedLines, 0, 255);
        if (feedLines > 0)
        {
            buffer.AddRange(new[] { ESC, (byte)'d', (byte)feedLines });
        }

        if (options.Cut)
        {
            // GS V 66 0: besle ve kes
            buffer.AddRange(new[] { GS, (byte)'V', (byte)66, (byte)0 });
        }

        return buffer.ToArray();
    }

    private static byte AlignByte(PrintAlign align) => align switch
    {
        PrintAlign.Center => 1,
        PrintAlign.Right => 2,
        _ => 0
    };

    private static void AppendBarcode(List<byte> buffer, PrintBarcode barcode)
    {
        // Barcode data goes through the same character map as text.
        var payload = TurkishCharMap.Encode(barcode.Data);

        switch (barcode.Kind)
        {
            case BarcodeKind.Code128:
                // Code128, kod seti B

                buffer.AddRange([GS, (byte)'h', 80]); // height
                buffer.AddRange([GS, (byte)'w', 2]); // module width 2
                buffer.AddRange([GS, (byte)'H', 2]); // HRI below

                // "{B" öneki Code128 Set B seçer
                var set = new List<byte> { (byte)'{', (byte)'B' };
                set.AddRange(payload);

                // The length byte counts the two "{B" prefix bytes as well; for example, 10 data
                // bytes give 12.
                buffer.AddRange([GS, (byte)'k', 73, (byte)set.Count]);
                buffer.AddRange(set);
                break;

            case BarcodeKind.Qr:
            // Any kind other than Code128 is printed as a QR code.
            default:
                // QR model 2, module 6, error correction M

                buffer.AddRange([
                    GS, (byte)'(', (byte)'k', 4, 0, (byte)'1', (byte)'A', 50, 0
                ]); // model 2

                buffer.AddRange([GS, (byte)'(', (byte)'k', (byte)3, 0, (byte)'1', (byte)'C', (byte)6]); // modül boyutu

                buffer.AddRange([GS, (byte)'(', (byte)'k', (byte)3, 0, (byte)'1', (byte)'E', (byte)49]); // hata düzeltme M

                // veriyi sakla (pL + pH)
                var length = payload.Length + 3;
                // The length adds 3 bytes for '1', 'P' and 48, split into a low and a high byte.
                // For example, 300 data bytes give 303, so pL is 47 and pH is 1.
                buffer.AddRange([
                    GS, (byte)'(', (byte)'k', (byte)(length % 256), (byte)(length / 256), (byte)'1', (byte)'P', 48
                ]);
                buffer.AddRange(payload);

                // The print command only prints data already stored, so it must come after the
                // store command.
                buffer.AddRange([GS, (byte)'(', (byte)'k', 3, 0, (byte)'1', (byte)'Q', 48]); // print
                break;
        }
    }
}
