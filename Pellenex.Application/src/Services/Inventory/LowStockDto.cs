using System;

namespace Pellenex.Application.Services.Inventory
{
    /// <summary>
    /// Reorder eşiğinin altında olan ürünleri listeleyen hafif DTO.
    /// Bu DTO sadece "kim eşiğin altında" listesi sağlar — önerilen miktar üretmez.
    /// </summary>
    public sealed record LowStockDto(
        Guid ProductId,
        string ProductName,
        decimal Quantity,
        decimal ReorderLevel);
}
