using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Sales.BillGroups;
using Pellenex.Domain.Sales;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// ÖKC açıkken bir adisyon tek fişte kapanır. Hesap grupları kurulmuşsa ödemeler satır satır
/// açık gruplara bağlanmalıdır: her grubun ödemesi grubun kalan tutarına, gruba bağlanmamış
/// ödemeler de paylaştırılmamış kalana eşit olmalıdır (<see cref="ValidateAsync"/>).
/// Grup kurulmamışsa hiçbir şey değişmez.
/// </summary>
public static class FiscalBillGroupBinding
{
    public const string GroupsNeedBindingMessage = "ÖKC açıkken hesap tek fişte kapanır. Hesap grupları kurulu: " +
        "ödemeleri gruplara bağlayın (Hesabı böl > \"Tümünü yazar kasadan öde\") ya da grupları sıfırlayın.";

    /// <summary>
    /// <paramref name="groupIds"/>, <paramref name="payments"/> ile aynı index ile eşleşir. null (istemci hiçbir
    /// bağlama göndermedi) yalnız açık grup yoksa geçerlidir (aksi halde <see cref="GroupsNeedBindingMessage"/>).
    /// Dönüş: açık grup yoksa null, varsa doğrulanmış bağlama listesi.
    /// </summary>
    public static async Task<Result<IReadOnlyList<Guid?>?>> ValidateAsync(IBillGroupRepository repo, Sale sale,
        IReadOnlyList<Services.Sales.PaymentDto> payments, IReadOnlyList<Guid?>? groupIds, CancellationToken ct)
    {
        // A list holding only nulls counts as no bindings, so it is refused just like null when
        // open groups exist.
        var hasBindings = groupIds is not null && groupIds.Any(g => g.HasValue);
        // The length must match even when every entry is null, because entries pair with payments
        // by index.
        if (groupIds is not null && groupIds.Count != payments.Count)
            return Fail("Ödeme satırı ile hesap grubu listesi uyuşmuyor.");

        // Without a repository no groups load, so any binding is refused as having no open group.
        var saved = repo is null
            ? null
            : await BillGroupLedger.LoadAsync(repo, sale.Id, forUpdate: false, ct).ConfigureAwait(false);
        var openGroups = saved?.Groups.Where(g => !g.IsPaid).ToList() ?? [];

        if (openGroups.Count == 0)
            return hasBindings
                ? Fail("Adisyonda açık hesap grubu yok; ödemeler gruba bağlanamaz.")
                : Result.Success<IReadOnlyList<Guid?>?>(null);

        // This is a conflict rather than a validation error, so callers can tell that binding is
        // required.
        if (!hasBindings)
            return Result.Failure<IReadOnlyList<Guid?>?>(Error.Conflict(GroupsNeedBindingMessage));

        var ids = groupIds!;
        var openIds = openGroups.Select(g => g.Id).ToHashSet();
        // A single binding to a paid group or to another sale's group rejects the whole request.
        if (ids.Any(g => g is not null && !openIds.Contains(g.Value)))
            return Fail("Ödeme bu adisyonun açık olmayan ya da başka bir hesap grubuna bağlanmış.");

        long groupSum = 0;
        foreach (var group in openGroups.OrderBy(g => g.SortOrder))
        {
            // Karşılaştırma kuruş üzerinden yapılır.
            var groupTotal = FiscalUnits.ToKurus(saved!.GroupRemaining(group.Id));
            // Each group's remainder is converted to kuruş on its own before summing.
            groupSum += groupTotal;
            var paid = payments
                .Where((_, i) => ids[i] is Guid g && g == group.Id)
                .Sum(p => FiscalUnits.ToKurus(p.Amount));
            if (paid != groupTotal)
                return Fail($"'{group.Label}' hesabının ödemesi ({FiscalUnits.FormatKurus(paid)} TL) grubun tutarına "
                    + $"({FiscalUnits.FormatKurus(groupTotal)} TL) eşit olmalı.");
        }

        // Gruba bağlanmamış ödemeler, gruplara düşmeyen kalanla aynı büyüklükte olmalı.
        var unassignedTotal = FiscalUnits.ToKurus(sale.GrandTotal) - groupSum;
        var unassignedPaid = payments
            .Where((_, i) => ids[i] is null)
            .Sum(p => FiscalUnits.ToKurus(p.Amount));
        // If the group remainders exceed the grand total, the expected amount is clamped to 0, so
        // any unbound payment then fails. Example: total 300.00 with groups of 120.00 and 100.00
        // leaves 8000 kuruş for unbound payments.
        var expected = Math.Max(0L, unassignedTotal);
        if (unassignedPaid != expected)
            return Fail($"Paylaştırılmamış kalemlerin ödemesi ({FiscalUnits.FormatKurus(unassignedPaid)} TL) kalan tutara "
                + $"({FiscalUnits.FormatKurus(expected)} TL) eşit olmalı.");
        return Result.Success<IReadOnlyList<Guid?>?>(ids);
    }

    /// <summary>
    /// Loads with forUpdate: true and returns null when there is no repository.
    /// </summary>
    internal static async Task<IReadOnlyList<BillGroup>?> ZeroValueOpenGroupsAsync(IBillGroupRepository repo,
        Guid saleId, CancellationToken ct)
    {
        if (repo is null) return null;
        var ledger = await BillGroupLedger.LoadAsync(repo, saleId, forUpdate: true, ct).ConfigureAwait(false);
        // Kalanı yarım kuruşu geçmeyen açık gruplar.
        return ledger.Groups.Where(g => !g.IsPaid && ledger.GroupRemaining(g.Id) <= 0.005m).ToList();
    }

    internal static Result<IReadOnlyList<Guid?>?> Fail(string m)
        => Result.Failure<IReadOnlyList<Guid?>?>(Error.Validation(m));
}
