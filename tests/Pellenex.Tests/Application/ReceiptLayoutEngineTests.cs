/*
 * ReceiptLayoutEngine is expected to print the non-fiscal notice even when the template hides
 * every block type. The notice is wrapped to the paper width.
 */
using Pellenex.Application.Services.Printing;
using Pellenex.Application.Services.Sales;
using Xunit;

namespace Pellenex.Tests.Application;

public class ReceiptLayoutEngineTests
{
    [Theory]
    [InlineData(32, new[] { "BİLGİ FİŞİDİR - MALİ DEĞERİ", "YOKTUR" })]
    [InlineData(48, new[] { "BİLGİ FİŞİDİR - MALİ DEĞERİ YOKTUR" })] // unsupported width prints at 42
    public void No_template_can_hide_the_non_fiscal_notice(int width, string[] notice)
    {
        // Each ReceiptBlockType value gets a hidden block, and the receipt has no items, payments
        // or totals, so only the lines the engine always adds are left.
        var hidden = new ReceiptTemplate(width, Enum.GetValues<ReceiptBlockType>().Select(t => new ReceiptBlock(t, Visible: false)).ToList());
        var receipt = new SaleReceipt("S-1", DateTime.UtcNow, "Kasiyer", "TRY", [], [], 0m, 0m, 0m, []);

        var lines = ReceiptLayoutEngine.Build(receipt, hidden, new ReceiptLayoutOptions(width));

        Assert.Equal(notice, lines.Skip(1).Select(l => l.Text));
        // The first line fills the whole width. Width 48 is expected to print at 42 columns, where
        // the notice fits on one line; at 32 columns it splits in two.
        Assert.Equal(width == 32 ? 32 : 42, lines[0].Text.Length);
    }
}
