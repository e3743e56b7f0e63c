/*
 * Records describing AI credit balance, service state, packages, purchase requests and
 * per-operation costs.
 */
namespace Pellenex.Application.Services.Ai;

/// <summary>
/// When no value is supplied, the three costs default to 5, 2 and 1 credits.
/// </summary>
public sealed record AiCreditCosts(int Tasarim = 5, int Duzeltme = 2, int Ceviri = 1);

public sealed record AiCreditRequest(int Id, string Package, int Credits, int PriceTl, string Note, string Status, string CreatedAt);

public sealed record AiCreditStatus(
    int Balance,
    bool ServiceEnabled,
    IReadOnlyList<AiCreditPackage> Packages,
    IReadOnlyList<AiCreditRequest> Requests,
    AiCreditIncluded? Included = null,
    AiCreditPurchased? Purchased = null,
    AiCreditCosts? Costs = null);
