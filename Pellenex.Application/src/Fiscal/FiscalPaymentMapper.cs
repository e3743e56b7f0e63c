using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Common;
using Pellenex.Fiscal.Contracts;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Maps between sale payment methods and fiscal payment types, and rebuilds the sale-payment rows
/// (amounts in kuruş) from the payments a fiscal device reported, reconciled against the requested rows.
/// </summary>
public static class FiscalPaymentMapper
{
    /// <summary>
    /// Methods without a fiscal counterpart go out as Other and come back through FromFiscal as
    /// Other (Map gives a transfer back its TransferEft name); both on-account names
    /// go out as OpenAccount, and Voucher (meal cards and custom payment types) as MealCard.
    /// </summary>
    public static FiscalPaymentType ToFiscal(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash        => FiscalPaymentType.Cash,
        PaymentMethod.Card        => FiscalPaymentType.CreditCard,
        PaymentMethod.Voucher     => FiscalPaymentType.MealCard,
        PaymentMethod.Credit or PaymentMethod.OnAccount => FiscalPaymentType.OpenAccount,
        _                         => FiscalPaymentType.Other
    };

    public static PaymentMethod FromFiscal(FiscalPaymentType type) => type switch
    {
        FiscalPaymentType.Cash     => PaymentMethod.Cash,
        FiscalPaymentType.CreditCard  => PaymentMethod.Card,
        FiscalPaymentType.MealCard    => PaymentMethod.Voucher,
        FiscalPaymentType.OpenAccount => PaymentMethod.Credit,
        _                          => PaymentMethod.Other
    };

    /// <summary>
    /// Builds the persisted payment rows from the device receipt. Returns the rebuilt rows and the
    /// authoritative total (kuruş). When the device reports no payments, the caller's
    /// <paramref name="requested"/> rows are kept verbatim.
    /// </summary>
    public static (IReadOnlyList<PaymentDto> Payments, long DeviceTotalKurus) FromResult(
        FiscalResult result,
        IReadOnlyList<PaymentDto> requested,
        long expectedTotalKurus,
        IReadOnlyList<FiscalBasketPayment>? requestedFiscal = null)
    {
        var m = Map(result, requested, expectedTotalKurus, requestedFiscal);
        return (m.Payments, m.DeviceTotalKurus);
    }

    /// <summary>
    /// Rebuilds the payment rows from the device-reported payments. Cash paid above the receipt total
    /// is absorbed from the cash rows (last first) and shown as change on the last cash row.
    ///
    /// The `RequestIndexes` list runs parallel to `Payments`: entry k is the index in
    /// <paramref name="requested"/> that device row k was reconciled to, or <c>null</c> when no
    /// request row could be matched.
    /// </summary>
    public static FiscalPaymentMapping Map(
        FiscalResult result,
        IReadOnlyList<PaymentDto> requested,
        long expectedTotalKurus,
        IReadOnlyList<FiscalBasketPayment>? requestedFiscal = null)
    {
        // A null payment list is handled the same way as an empty one.
        var devicePays = result.Payments ?? Array.Empty<FiscalPaymentResult>();
        if (devicePays.Count == 0)
        {
            // The printer did not echo a payment breakdown at all — keep the caller's rows, each
            // matched to itself.
            return new(requested, requested.Select((_, i) => (int?)i).ToList(), result.TotalKurus ?? expectedTotalKurus, AllMatched: true);
        }

        // This sums every reported row, including zero or negative ones, which are dropped from
        // `usable` below.
        var deviceTotal = devicePays.Sum(p => p.AmountKurus);
        var headerTotal = result.TotalKurus ?? expectedTotalKurus;
        // Payments above the receipt total are trimmed from the cash rows; `finalCash` accumulates the
        // absorbed kuruş.
        var overpay = Math.Max(0L, deviceTotal - headerTotal);
        long finalCash = 0L;

        var rows = new List<PaymentDto>(devicePays.Count);
        var reqIndexes = new List<int?>(devicePays.Count);
        var usedRequest = new bool[requested.Count];
        bool allMatched = true;
        // Rows with zero or negative amounts never produce a payment row and never match a request
        // row.
        var usable = devicePays.Where(p => p.AmountKurus > 0).ToList();
        // OpenAccount comes back as the on-account name the request used (Credit at checkout,
        // OnAccount at a bill close).
        var onAccount = requested.FirstOrDefault(r => r.Method is PaymentMethod.Credit or PaymentMethod.OnAccount)?.Method ?? PaymentMethod.Credit;
        // The device has no transfer type: Other comes back as TransferEft when the request paid by transfer.
        var other = requested.Any(r => r.Method == PaymentMethod.TransferEft) ? PaymentMethod.TransferEft : PaymentMethod.Other;
        PaymentMethod MethodOf(FiscalPaymentType type) => FromFiscal(type) switch { PaymentMethod.Credit => onAccount, PaymentMethod.Other => other, var m => m };

        // Absorb the overpayment into the cash rows, preferring the LAST cash row; never drive a row
        // negative.
        var amounts = usable.Select(p => p.AmountKurus).ToArray();
        // Example: cash rows of 5000 then 3000 with an overpay of 4000 become 4000 then 0. If the
        // cash rows are smaller than the overpay, the loop stops with part of it unabsorbed.
        for (var i = amounts.Length - 1; i >= 0 && overpay > 0; i--)
        {
            if (FromFiscal(usable[i].Type) != PaymentMethod.Cash)
                continue;
            var take = Math.Min(overpay, amounts[i]);
            amounts[i] -= take;
            overpay -= take;
            finalCash += take;
        }

        // PASS 1 — match every device row to a request row by payment number, operator and amount.
        var reqIdx = new int?[usable.Count];
        for (var k = 0; k < usable.Count; k++)
        {
            // A row absorbed to zero is skipped so it cannot claim a request row.
            if (amounts[k] == 0) continue;
            reqIdx[k] = MatchRequest(usable[k], MethodOf(usable[k].Type), amounts[k], requested, requestedFiscal, usedRequest);
            // The row is marked used at once, so earlier device rows take precedence over later
            // ones for the same request row.
            if (reqIdx[k] is { } matched) usedRequest[matched] = true;
        }
        // PASS 2 — a still unmatched row takes the only unused request row of the same amount.
        for (var k = 0; k < usable.Count; k++)
        {
            if (amounts[k] == 0 || reqIdx[k].HasValue) continue;
            var amount = amounts[k];
            // Unlike pass 1, this ignores the method. A method mismatch is left to clear
            // AllMatched below.
            var unmatched = Enumerable.Range(0, requested.Count)
                .Where(i => !usedRequest[i] && FiscalUnits.ToKurus(requested[i].Amount) == amount).ToList();
            if (unmatched.Count == 1) { reqIdx[k] = unmatched[0]; usedRequest[unmatched[0]] = true; }
        }

        for (var k = 0; k < usable.Count; k++)
        {
            var dev = usable[k];
            var method = MethodOf(dev.Type);
            var amount = amounts[k];
            // Skipping here also leaves reqIndexes out, which keeps it parallel to rows.
            if (amount == 0) continue; // fully absorbed

            // Blank parts are dropped. If all parts are blank the join is empty and the reference
            // becomes null.
            string? reference = method == PaymentMethod.Card
                ? string.Join(" ", new[]
                    {
                        dev.BankName,
                        dev.AuthCode is null ? null : "ONAY:" + dev.AuthCode,
                        dev.Rrn is null ? null : "RRN:" + dev.Rrn
                    }.Where(s => !string.IsNullOrWhiteSpace(s)))
                : null;
            var reqRow = reqIdx[k] is { } ri ? requested[ri] : null;
            // A matched row still clears AllMatched when its method or trimmed amount differs from
            // the request row.
            if (reqRow is null || reqRow.Method != method || FiscalUnits.ToKurus(reqRow.Amount) != amount)
                allMatched = false;

            // The request's currency snapshot only belongs with the exact request cash row (same kuruş).
            bool keepForeign = method == PaymentMethod.Cash && reqRow is { Method: PaymentMethod.Cash, ForeignCurrency: not null }
                               && FiscalUnits.ToKurus(reqRow.Amount) == amount;
            var keep = keepForeign ? reqRow : null;

            // ChangeGiven starts at zero and is set only on the last cash row below. An on-account row
            // takes the customer of the first on-account request row whether or not it matched this row.
            rows.Add(new PaymentDto(
                method,
                FiscalUnits.FromKurus(amount),
                decimal.Zero,
                string.IsNullOrEmpty(reference) ? null : reference,
                method == onAccount
                    ? requested.FirstOrDefault(r => r.Method == onAccount)?.CustomerId
                    : null,
                method is PaymentMethod.TransferEft or PaymentMethod.Voucher && reqRow?.Method == method
                    ? reqRow.PaymentMethodId
                    : null,
                keep?.ForeignCurrency,
                keep?.ForeignAmount,
                keep?.ExchangeRate,
                null));
            reqIndexes.Add(reqIdx[k]);
        }

        // Any request row left unused also means the sale did not reconcile fully.
        if (usedRequest.Any(u => !u)) allMatched = false;

        var cashIdx = rows.FindLastIndex(p => p.Method == PaymentMethod.Cash);
        if (cashIdx >= 0)
        {
            // The absorbed overpayment is shown as change; without one, the requested cash change is kept.
            var change = finalCash > 0
                ? FiscalUnits.FromKurus(finalCash)
                : requested.Where(r => r.Method == PaymentMethod.Cash).Sum(r => r.ChangeGiven);
            rows[cashIdx] = rows[cashIdx] with { ChangeGiven = change };
        }

        // The header total is returned, not the sum of device payments.
        return new FiscalPaymentMapping(
            rows,
            reqIndexes,
            headerTotal,
            allMatched);
    }

    /// <summary>
    /// Manual-payment mapping: the operator declared the payment rows explicitly. Each manual row is
    /// reconciled against an unused requested row of the same method, provider and amount; a matched
    /// cash row takes the request's currency snapshot.
    /// </summary>
    public static FiscalPaymentMapping FromManual(
        IReadOnlyList<PaymentDto> manual,
        IReadOnlyList<PaymentDto> requested,
        long totalKurus)
    {
        var usedRequest = new bool[requested.Count];
        var reqIndexes = new List<int?>(manual.Count);
        var rows = new List<PaymentDto>(manual.Count);
        bool allMatched = true;
        foreach (var m in manual)
        {
            // Find an unused request row of exactly this method AND identical provider
            // (PaymentMethodId) + amount.
            int? idx = null;
            for (int i = 0; i < requested.Count; i++)
            {
                // The first unused request row in request order wins. A null PaymentMethodId only
                // matches another null.
                if (!usedRequest[i] && requested[i].Method == m.Method
                    && requested[i].PaymentMethodId == m.PaymentMethodId
                    && FiscalUnits.ToKurus(requested[i].Amount) == FiscalUnits.ToKurus(m.Amount))
                { idx = i; usedRequest[i] = true; break; }
            }
            if (idx is null) allMatched = false;
            reqIndexes.Add(idx);
            var req = idx is { } ri ? requested[ri] : null;
            rows.Add(m.Method != PaymentMethod.Cash || req?.ForeignCurrency is null
                ? m
                : m with
                {
                    ForeignCurrency = req.ForeignCurrency,
                    ForeignAmount = req.ForeignAmount,
                    ExchangeRate = req.ExchangeRate
                });
        }
        if (usedRequest.Any(u => !u)) allMatched = false;

        return new FiscalPaymentMapping(rows, reqIndexes, totalKurus, allMatched);
    }

    private static int? MatchRequest(
        FiscalPaymentResult device,
        PaymentMethod method,
        long amount,
        IReadOnlyList<PaymentDto> requested,
        IReadOnlyList<FiscalBasketPayment>? requestedFiscal,
        bool[] used)
    {
        bool FiscalTyped(int i) => !used[i] && requested[i].Method == method;

        // True when all given request rows share one provider (PaymentMethodId).
        bool SingleProvider(IEnumerable<int> set) =>
            set.Select(i => requested[i].PaymentMethodId).Distinct().Count() <= 1;

        // requestedFiscal is read by index, so a count mismatch disables the number and operator
        // steps.
        var hasFiscal = requestedFiscal != null && requestedFiscal.Count == requested.Count;

        // Payment number correlator (primary): an unused request row of the same method carrying the
        // device row's payment number.
        if (hasFiscal && device.PaymentNo is int pn && pn > 0)
        {
            for (int i = 0; i < requested.Count; i++)
                if (!used[i] && requestedFiscal![i].PaymentNo == pn && requested[i].Method == method)
                    return i;
        }

        // Candidates: the unused request rows of the same method.
        var candidates = Enumerable.Range(0, requested.Count).Where(FiscalTyped).ToList();
        if (candidates.Count == 0) return null;

        // Narrow to the rows with the device row's operator code, when any match.
        if (hasFiscal && !string.IsNullOrWhiteSpace(device.OperatorCode))
        {
            var byOp = candidates
                .Where(i => string.Equals(
                    requestedFiscal![i].OperatorCode?.Trim(),
                    device.OperatorCode.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
            // When no candidate has the operator code, all candidates stay in play.
            if (byOp.Count > 0) candidates = byOp;
        }

        // Exact amount wins; a tie across different providers is ambiguous and left unmatched.
        var exact = candidates.Where(i => FiscalUnits.ToKurus(requested[i].Amount) == amount).ToList();
        if (exact.Count > 0)
            return SingleProvider(exact) ? exact[0] : null;

        // Without an exact amount, a lone candidate or a single-provider set still matches, even
        // though the amounts differ.
        if (candidates.Count != 1 && !SingleProvider(candidates)) return null;
        return candidates[0];
    }
}
