using Pellenex.Domain.Common;

namespace Pellenex.Domain.Cash;

/// <summary>Cash movement type, stored as its member name.</summary>
public enum CashMovementType
{
    Opening,
    In,
    Out,
    CloseCount,
}

/// <summary>Cashier shift on a terminal; open while ClosedAtUtc is null, ExpectedCash/ClosingCashCounted/Variance are set at close. The repository sets TenantId and the timestamps on insert.</summary>
public sealed class CashSession : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid CashierId { get; set; }
    public Guid TerminalId { get; set; }
    public DateTime OpenedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public string Currency { get; set; } = string.Empty;
    public decimal OpeningCash { get; set; }
    public decimal? ClosingCashCounted { get; set; }
    public decimal? ExpectedCash { get; set; }
    public decimal? Variance { get; set; }
    public string? Note { get; set; }
    public bool AutoClosed { get; set; }
    public DateTime? CountedLaterAtUtc { get; set; }
    public bool CountAssumed { get; set; }
}

/// <summary>Cash in/out of a shift; Type is stored as text.</summary>
public sealed class CashMovement : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid CashSessionId { get; set; }
    public CashMovementType Type { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public string? Category { get; set; }
    public DateTime OccurredAtUtc { get; set; }
}

/// <summary>Cash drawer opened without a sale.</summary>
public sealed class CashDrawerEvent : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid? TerminalId { get; set; }
    public Guid? CashSessionId { get; set; }
    public Guid UserId { get; set; }
    public string? Reason { get; set; }
    public string? Note { get; set; }
    public DateTime OpenedAtUtc { get; set; }
}

/// <summary>POS terminal (kasa); new terminals default to active and fiscal mode "Off".</summary>
public sealed class Terminal : EntityBase
{
    public Guid BranchId { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? MachineId { get; set; }
    public string FiscalMode { get; set; } = "Off";
    public bool IsActive { get; set; } = true;
}

/// <summary>Configurable payment type; Kind is "Custom" (default) or "MealCard" with an operator code.</summary>
public sealed class PaymentMethodDef : EntityBase
{
    public string? Name { get; set; }
    public string? Code { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public string Kind { get; set; } = PaymentMethodKinds.Custom;
    public string? OperatorCode { get; set; }
    public bool AffectsFiscalReceipt { get; set; }
}

/// <summary>PaymentMethodDef.Kind values and the meal-card brands (operator, name, code).</summary>
public static class PaymentMethodKinds
{
    public const string Custom = "Custom";
    public const string MealCard = "MealCard";

    public static readonly IReadOnlyList<(string Operator, string Name, string Code)> MealCardBrands =
    [
        ("MULTINET", "Multinet", "MULTINET"),
        ("PLUXEE", "Pluxee (Sodexo)", "PLUXEE"),
        ("EDENRED", "Ticket Restaurant", "TICKET"),
        ("SETCARD", "Setcard", "SETCARD"),
        ("METROPOL", "Metropol", "METROPOL"),
    ];

    /// <summary>Returns an error text, or null with the normalized kind (blank = Custom) and operator (MealCard only).</summary>
    public static string? Normalize(string? kind, string? operatorCode, out string normalizedKind, out string? normalizedOperator)
    {
        normalizedKind = string.IsNullOrWhiteSpace(kind) ? Custom : kind.Trim();
        normalizedOperator = string.IsNullOrWhiteSpace(operatorCode) ? null : operatorCode.Trim().ToUpperInvariant();
        if (normalizedKind == Custom)
            return normalizedOperator is null ? null : "Operatör yalnız yemek kartı tipinde seçilebilir.";
        if (normalizedKind != MealCard)
            return "Ödeme tipi türü Custom ya da MealCard olmalı.";
        var op = normalizedOperator;
        return MealCardBrands.Any(b => b.Operator == op) ? null : "Yemek kartı operatörü geçersiz.";
    }
}
