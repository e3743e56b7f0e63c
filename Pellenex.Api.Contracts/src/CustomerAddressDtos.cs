/*
 * Records for listing a customer's saved addresses, saving one, and returning a new address's id.
 */
using System.ComponentModel.DataAnnotations;

namespace Pellenex.Api.Contracts.Dto;

public sealed record CustomerAddressResponse(
    Guid Id,
    Guid CustomerId,
    string? Label,
    string Address,
    string? Note,
    bool IsDefault);

/// <summary>
/// Only Address is marked required; an omitted Note stays null and IsDefault stays false.
/// </summary>
public sealed record SaveCustomerAddressRequest(
    string? Label,
    [Required] string Address,
    string? Note = null,
    bool IsDefault = false);

public sealed record CustomerAddressCreatedResponse(Guid Id);
