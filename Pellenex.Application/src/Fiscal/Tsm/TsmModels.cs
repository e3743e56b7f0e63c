namespace Pellenex.Application.Fiscal.Tsm;

/// <summary>Credentials for authenticating against the TSM backend.</summary>
public sealed record TsmCredentials(string BaseUrl, string Email, string Password)
{
    /// <summary>
    /// The record's generated ToString would print every member, Password included; this override
    /// keeps it out of logs and debugger views.
    /// </summary>
    public override string ToString() => $"TsmCredentials({BaseUrl}, {Email}, ***)";
}

/// <summary>Generic envelope for any TSM call.</summary>
/// <typeparam name="T">Expected body shape on Ok.</typeparam>
public sealed record TsmResponse<T>(TsmOutcome Outcome, T? Value, int StatusCode, string? Error)
{
    /// <summary>
    /// Only Outcome decides this, so an Ok envelope with a non-2xx StatusCode still reports true.
    /// </summary>
    public bool IsOk => Outcome == TsmOutcome.Ok;

    /// <summary>
    /// Error is always null here, and the status is 200 unless the caller passes another.
    /// </summary>
    public static TsmResponse<T> Success(T value, int status = 200) =>
        new(TsmOutcome.Ok, value, status, null);

    /// <summary>Cross-type projection that preserves the outcome without firing additional calls.</summary>
    public TsmResponse<TOther> As<TOther>() =>
        new(Outcome, default, StatusCode, Error);
}

/// <summary>One customer row returned by <c>customer/get/query</c>.</summary>
public sealed record TsmMatch(
    string Id,
    string? Name,
    string? TaxPayerTitle,
    string? TaxPayerNo,
    IReadOnlyList<string> Csn);

/// <summary>One line item for a fiscal print order.</summary>
public sealed record TsmOrderItem(
    string Name,
    decimal UnitPrice,
    int Vat,
    decimal Quantity,
    string? Unit,
    decimal DiscountAmount,
    string? Barcode,
    int? Section);

/// <summary>
/// A printable fiscal order.
/// </summary>
public sealed record TsmNewOrder(
    string? MatchId,
    IReadOnlyList<string>? Csn,
    string? Name,
    int No,
    IReadOnlyList<TsmOrderItem> Items,
    decimal TotalAmount,
    decimal SubtotalAmount,
    string? Note);
