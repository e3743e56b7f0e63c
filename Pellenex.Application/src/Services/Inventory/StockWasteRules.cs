/*
 * Checks waste and production requests on the server, returning an Error for the first rule broken
 * or null when the input passes, and sums ingredient cost while flagging whether every priced line
 * had a unit cost.
 */
namespace Pellenex.Application.Services.Inventory;

using Pellenex.Application.Services.Sales;
using Pellenex.Shared.Errors;

// Fire ve üretim için sunucu tarafında uygulanan sınırlar — istemciye güven yok.
public static class StockWasteRules
{
    /// <summary>
    /// Upper quantity bound shared by both validators; values above it are rejected.
    /// </summary>
    public const decimal MaxQuantity = 999999m;

    public const int MaxNoteLength = 500;

    public static Error? ValidateWaste(StockWasteInput input)
    {
        if (input.RequestId == Guid.Empty || input.ProductId == Guid.Empty)
            return Error.Validation("İşlem ve ürün kimliği zorunlu.");

        if (input.Quantity <= 0m || input.Quantity > MaxQuantity || !QuantityRules.HasValidScale(input.Quantity))
            return Error.Validation("Fire miktarı sıfırdan büyük ve en fazla 4 ondalık basamaklı olmalıdır.");

        // Neden kodu sunucudaki listeyle doğrulanır (bkz. WasteReasonCodes).
        if (!Pellenex.Domain.Catalog.WasteReasonCodes.IsValid(input.ReasonCode?.Trim()))
            return Error.Validation("Fire nedeni Expired, Damaged, Spilled, Overproduction veya Other olmalıdır.");

        // Length is measured after trimming; a null note makes the comparison false and passes.
        if (input.Note?.Trim().Length > MaxNoteLength)
            return Error.Validation($"Fire notu en fazla {MaxNoteLength} karakter olabilir.");

        return null;
    }

    public static Error? ValidateProduction(ProductionInput input)
    {
        if (input.RequestId == Guid.Empty || input.ProductId == Guid.Empty)
            return Error.Validation("İşlem ve ürün kimliği zorunlu.");

        // Production checks only ids and quantity; it has no reason or note rules.
        if (input.Quantity <= 0m || input.Quantity > MaxQuantity || !QuantityRules.HasValidScale(input.Quantity))
            return Error.Validation("Üretim miktarı sıfırdan büyük ve en fazla 4 ondalık basamaklı olmalıdır.");

        return null;
    }

    // Maliyet: malzeme adedi × birim maliyeti.
    public static (decimal Total, bool Known) Cost(IEnumerable<(decimal Quantity, decimal? UnitCost)> lines)
    {
        decimal total = 0m;
        // Starts true, so empty input yields (0, true); one missing unit cost sets it false while
        // other lines still add to the total.
        bool known = true;

        foreach (var (quantity, unitCost) in lines)
        {
            // Adedi sıfır olan malzeme fiyatına bakılmadan atlanır.
            if (quantity <= 0m)
                continue;

            if (unitCost is { } cost)
            {
                total += quantity * cost;
            }
            else
            {
                known = false;
            }
        }

        // Rounding happens once at the end, e.g. 2 × 1.23456 = 2.46912 becomes 2.4691.
        return (decimal.Round(total, 4, MidpointRounding.AwayFromZero), known);
    }
}
