namespace Pellenex.Integrations.Mikro.Sales;

/// <summary>Mikro evrak kalemi: stok kodu, ad, miktar, net tutar ve vergi.</summary>
public sealed record MikroInvoiceLine(string Sku, string Name, decimal Quantity, decimal Net, decimal Tax);
