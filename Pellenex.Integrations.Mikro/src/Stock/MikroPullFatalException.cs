namespace Pellenex.Integrations.Mikro.Stock;

/// <summary>Stok çekmeyi durduran hata; çalışma kaydına yazılır.</summary>
public sealed class MikroPullFatalException(string message) : Exception(message);
