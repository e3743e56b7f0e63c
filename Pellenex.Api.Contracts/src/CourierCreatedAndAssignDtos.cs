/*
 * Records for returning a newly created courier's id and for assigning a courier by id.
 */
using System.ComponentModel.DataAnnotations;

namespace Pellenex.Api.Contracts.Dto;

public sealed record CourierCreatedResponse(Guid Id);

public sealed record AssignCourierRequest([Required] Guid CourierId);
