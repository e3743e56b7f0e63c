/*
 * Makes sure each meal card brand in the PaymentMethodKinds catalog has a payment method, all
 * within one transaction. The full method list is loaded once into a local list. For each brand,
 * the code skips it if a MealCard method already carries its operator code. Otherwise it promotes
 * a Custom method with the same code in place, or inserts a new method when the code is free. New
 * methods are appended to the local list so later brands see them. The result is that list sorted
 * by sort order, then name.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Cash;

/// <summary>Katalogdaki yemek kartı markalarının kasada ödeme tipi olarak bulunmasını sağlar:
/// eksik olanları ekler, aynı kodlu serbest tipleri yemek kartına çevirir. Zaten varsa dokunmaz.</summary>
public sealed class EnsureMealCardPaymentMethodsService
{
    private readonly IUnitOfWork _uow;
    private readonly IPaymentMethodRepository _methods;
    private readonly ILogger<EnsureMealCardPaymentMethodsService> _logger;

    public EnsureMealCardPaymentMethodsService(IUnitOfWork uow, IPaymentMethodRepository methods,
        ILogger<EnsureMealCardPaymentMethodsService> logger)
    {
        _uow = uow;
        _methods = methods;
        _logger = logger;
    }

    public async Task<Result<IReadOnlyList<PaymentMethodDef>>> ExecuteAsync(CancellationToken ct = default)
    {
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var all = (await _methods.ListAsync(ct).ConfigureAwait(false)).ToList();
            // New entries are numbered after the current highest sort order, in catalog order. For
            // example, a highest value of 7 gives 8, 9 and so on, and an empty table starts at
            // 100.
            var nextSort = all.Count == 0 ? 100 : all.Max(x => x.SortOrder) + 1;

            foreach (var (op, name, code) in PaymentMethodKinds.MealCardBrands)
            {
                // Bu kart için zaten tip var mı? (operatör koduna göre; ad/kod farklı olsa bile önce buna bak.)
                if (all.Any(x => x.Kind == "MealCard" && x.OperatorCode == op))
                    continue;

                // Aynı kod serbestçe "Custom" olarak yaratılmışsa onu MealCard'a terfi ettir, yenisini ekleme.
                var promote = all.FirstOrDefault(x =>
                    x.Kind == "Custom"
                    && string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
                if (promote is not null)
                {
                    // The promoted object is the one held in the local list, so the returned list
                    // shows its new kind and later operator checks see it.
                    promote.Kind = "MealCard";
                    promote.OperatorCode = op;
                    await _methods.UpdateAsync(promote, ct).ConfigureAwait(false);
                    continue;
                }

                // Yalnızca kod boştaysa oluştur.
                if (all.Any(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // If another method already has the brand name (current-culture,
                // case-insensitive), a suffix is added: brand name X becomes "X (Yemek Kartı)".
                var realName = all.Any(x => string.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase))
                    ? $"{name} (Yemek Kartı)"
                    : name;
                var method = new PaymentMethodDef
                {
                    Name = realName, Code = code, SortOrder = nextSort++, IsActive = true,
                    Kind = "MealCard", OperatorCode = op,
                };
                await _methods.InsertAsync(method, ct).ConfigureAwait(false);
                all.Add(method);
            }

            // One commit covers every promotion and insert. If any step throws, the catch rolls
            // back the whole batch.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Yemek kartı ödeme tipleri senkronlandı");
            return Result.Success<IReadOnlyList<PaymentMethodDef>>(all.OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Yemek kartı ödeme tipleri eklenirken hata");
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<IReadOnlyList<PaymentMethodDef>>(Error.UnexpectedGeneric());
        }
    }
}
