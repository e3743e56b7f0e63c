/*
 * Turns an end-of-day report DTO into a list of receipt-printer lines that are each at most width
 * characters long. Timestamps are converted from UTC into the report's time zone, and all amounts
 * are formatted with the Turkish culture. Sections always appear in a fixed order: header,
 * summary, till intake, POS Z total, gift cards, drawer, foreign cash, tips, VAT, cashiers, shift
 * counts, the optional receipt list and a closing rule. Several sections and rows are printed only
 * when their amounts are non-zero. The local helpers append to the shared lines list, and Pad and
 * Fit enforce the width.
 */
using System.Globalization;
using Pellenex.Application.Abstractions.Printing;

namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Gün sonu raporunun YAZICI düzeni.
/// </summary>
public static class EndOfDayPrintLayout
{
    public static IReadOnlyList<PrintLine> Build(EndOfDayReportDto r, int width, bool includeLines)
    {
        // T marks the stored value as UTC whatever its Kind is, then converts it to the report's
        // zone before formatting.
        var tz = PeriodResolver.FindTimeZone(r.TimezoneId).Value;
        string T(DateTime utc, string format) =>
            TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), tz)
                .ToString(format, Tr);
        var lines = new List<PrintLine>
        {
            new("GÜN SONU RAPORU", PrintAlign.Center, Bold: true, DoubleHeight: true),
            new(Fit(r.Date.ToString("dd.MM.yyyy", Tr), width), PrintAlign.Center),
            new(Fit($"{T(r.StartUtc, "dd.MM HH:mm")} - {T(r.EndUtc, "dd.MM HH:mm")}", width), PrintAlign.Center)
        };

        var s = r.Summary;
        void Rule() =>
            lines.Add(new PrintLine(new string('-', width), PrintAlign.Left));
        void Section(string title)
        {
            Rule();
            lines.Add(new PrintLine(Fit(title, width), PrintAlign.Left, Bold: true));
        }
        void Row(string label, decimal amount, bool bold = false) =>
            lines.Add(new PrintLine(Pad(label, Money(amount), width), PrintAlign.Left, Bold: bold));
        // Refunds print negated and Net is sale minus refund; for example, sale 100 and refund 20
        // print Satış 100,00, İade -20,00 and Net 80,00.
        void MethodBlock(string name, decimal sale, decimal refund)
        {
            lines.Add(new PrintLine(Fit(name, width), PrintAlign.Left, Bold: true));
            Row("  Satış", sale);
            Row("  İade", -refund);
            Row("  Net", sale - refund);
        }

        Section("ÖZET");
        MethodBlock("NAKİT", s.Cash, s.CashRefunds);
        MethodBlock("KART", s.Card, s.CardRefunds);
        // Cash and card blocks are always printed, but the on-account block appears only when a
        // sale or a refund on it is non-zero.
        if (s.OnAccount != 0 || s.OnAccountRefunds != 0)
            MethodBlock("VERESİYE", s.OnAccount, s.OnAccountRefunds);
        if (s.Other != 0) Row("DİĞER", s.Other);
        Rule();
        Row("NET TOPLAM", s.Net, bold: true);
        lines.Add(new PrintLine(Fit($"Fiş: {s.ReceiptCount}   İade: {s.RefundCount}", width)));

        // This section appears only when there are customer collections; without them it would
        // just repeat the summary.
        if (s.CustomerCollectionCash != 0 || s.CustomerCollectionCard != 0)
        {
            Section("KASAYA GİREN");
            lines.Add(new PrintLine(Fit("NAKİT", width), PrintAlign.Left, Bold: true));
            Row("  Satış net", s.CashNet);
            Row("  Veresiye tahsilatı", s.CustomerCollectionCash);
            Row("  Toplam", s.CashNet + s.CustomerCollectionCash);
            lines.Add(new PrintLine(Fit("KART", width), PrintAlign.Left, Bold: true));
            // CardNet is treated here as including card collections, so sales are derived by
            // subtracting them; for example, CardNet 500 with collections 50 prints Satış net
            // 450,00 and Toplam 500,00. The cash side works the other way and adds collections
            // onto CashNet.
            Row("  Satış net", s.CardNet - s.CustomerCollectionCard);
            Row("  Veresiye tahsilatı", s.CustomerCollectionCard);
            Row("  Toplam", s.CardNet);
            Row("TOPLAM", s.CashNet + s.CustomerCollectionCash + s.CardNet, bold: true);
        }

        Rule();
        // The POS Z amount is CardNet, which includes card collections, so those collections are
        // broken out underneath when present.
        Row("POS CİHAZI Z (KART)", s.CardNet, bold: true);
        if (s.CustomerCollectionCard != 0)
            Row("  bunun kart veresiye tahsilatı", s.CustomerCollectionCard);

        if (s.GiftCardLoadCash != 0 || s.GiftCardLoadCard != 0 || s.GiftCardSpent != 0)
        {
            Section("HEDİYE KARTI");
            Row("  Yükleme (nakit)", s.GiftCardLoadCash);
            Row("  Yükleme (kart)", s.GiftCardLoadCard);
            Row("  Kartla ödenen satış", s.GiftCardSpent);
        }

        if (s.CashIn != 0) Row("Kasa girişi", s.CashIn);
        // The cash-out amount is negated so that it reads as money leaving the drawer.
        if (s.CashOut != 0) Row("Kasa çıkışı", -s.CashOut);
        Row("ÇEKMECEDE OLMALI", s.DrawerExpected, bold: true);
        lines.Add(new PrintLine(Fit("(son vardiyanın beklenen nakdi)", width), PrintAlign.Left));
        // The variance row is skipped when both the counted total and the variance are zero.
        if (s.ShiftCountedTotal != 0 || s.ShiftVariance != 0)
            Row("KASA FARKI", s.ShiftVariance, bold: true);

        if (r.ForeignCash is { Count: > 0 } foreignCash)
        {
            Section("DÖVİZ NAKİT");
            foreach (var f in foreignCash)
                lines.Add(new PrintLine(
                    Pad($"{f.Currency} {f.Amount.ToString("N2", Tr)}", Money(f.TenderedTry), width)));
            lines.Add(new PrintLine(Fit("(çekmecede döviz; TL karşılığı alındığı kurla)", width)));
        }

        var tips = r.Tips;
        if (tips is not null && (tips.Cash != 0 || tips.Card != 0))
        {
            Section("BAHŞİŞ (CİRO DIŞI)");
            Row("Nakit bahşiş", tips.Cash);
            Row("Kart bahşişi", tips.Card);
            // This row adds card tips to CardNet, so it can be matched against a card total that
            // includes tips.
            if (tips.Card != 0) Row("Kart toplamı (bahşiş dahil)", s.CardNet + tips.Card, bold: true);
            foreach (var row in tips.ByUser)
                lines.Add(new PrintLine(
                    Pad($"  {row.UserName} ({row.Count})", Money(row.Cash + row.Card), width)));
        }

        Section("KDV");
        if (r.Tax.Count == 0) lines.Add(new PrintLine("Kayıt yok", PrintAlign.Left));
        foreach (var t in r.Tax)
            lines.Add(new PrintLine(
                Pad($"%{t.Rate * 100:0.##} matrah {Money(t.Base)}", Money(t.Tax), width)));

        Section("KASİYER");
        if (r.Cashiers.Count == 0) lines.Add(new PrintLine("Kayıt yok", PrintAlign.Left));
        foreach (var c in r.Cashiers)
            lines.Add(new PrintLine(Pad($"{c.CashierName} ({c.ReceiptCount})", Money(c.Total), width)));

        Section("KASA SAYIMI");
        if (r.Shifts.Count == 0) lines.Add(new PrintLine("Kayıt yok", PrintAlign.Left));
        foreach (var shift in r.Shifts)
        {
            lines.Add(new PrintLine(
                Fit($"{shift.TerminalName} - {shift.CashierName}", width), PrintAlign.Left, Bold: true));
            lines.Add(new PrintLine(Fit(
                $"{T(shift.OpenedAtUtc, "dd.MM HH:mm")} - " +
                $"{(shift.ClosedAtUtc is { } c ? T(c, "dd.MM HH:mm") : "açık")}", width)));
            if (shift.ExpectedCash is { } expected)
                Row("Beklenen nakit", expected);
            // For an auto-closed shift still awaiting its count, the counted and variance rows are
            // suppressed, but the expected cash is still printed.
            if (shift.AwaitingCount)
                lines.Add(new PrintLine(Fit("Sayım bekliyor (otomatik kapandı)", width)));
            else
            {
                if (shift.CountedCash is { } counted) Row("Sayılan", counted);
                if (shift.Variance is { } variance) Row("Fark", variance);
            }
        }

        if (includeLines)
        {
            Section("FİŞ DÖKÜMÜ");
            if (r.Lines.Count == 0) lines.Add(new PrintLine("Kayıt yok", PrintAlign.Left));
            foreach (var l in r.Lines)
            {
                // Refunds show their own number with the original receipt number in parentheses.
                // Collections show Tahsilat with the payment method and place. All other lines
                // show the number and the payment method.
                var label = l.IsRefund
                    ? $"{T(l.AtUtc, "HH:mm")} {l.Number} ({l.OriginalNumber})"
                    : l.IsCollection
                        ? $"{T(l.AtUtc, "HH:mm")} Tahsilat {l.Payment} {l.Place}"
                        : $"{T(l.AtUtc, "HH:mm")} {l.Number} {l.Payment}";
                lines.Add(new PrintLine(Pad(label, Money(l.Amount), width), PrintAlign.Left));
            }
        }

        Rule();
        return lines;
    }

    /// <summary>
    /// With the Turkish culture, N2 uses a dot as the thousands separator and a comma as the
    /// decimal separator; 1234.5 becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private static string Money(decimal v) => v.ToString("N2", Tr);

    /// <summary>
    /// Pad right-aligns the amount and keeps at least one space before it. For example, with width
    /// 32 and an 8-character amount, gap is 23, the label is cut to 23 characters, and spaces fill
    /// the line to exactly 32. If the amount leaves no room (gap below 1), only the amount is
    /// returned, cut to the width.
    /// </summary>
    private static string Pad(string left, string right, int width)
    {
        var gap = width - right.Length - 1;
        if (gap < 1) return Fit(right, width);
        if (left.Length > gap) left = left[..gap];
        return left + new string(' ', width - left.Length - right.Length) + right;
    }

    /// <summary>
    /// Fit only truncates; shorter text is returned unpadded.
    /// </summary>
    private static string Fit(string text, int width) =>
        text.Length > width ? text[..width] : text;
}
