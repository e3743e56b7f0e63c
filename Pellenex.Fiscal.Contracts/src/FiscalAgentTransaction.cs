using System;

namespace Pellenex.Fiscal.Contracts;

/// <summary>Agent'taki bir işlemin gözlem durumu (monitor UI'ı için). Result yalnız tamamlanınca dolu.</summary>
public sealed record FiscalAgentTransaction(
    Guid TransactionId,
    Guid BasketId,
    DateTime ReceivedAtUtc,
    bool Completed,
    bool Acked,
    FiscalResult? Result);
