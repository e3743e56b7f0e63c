/*
 * Request naming a sale to ticket; Station defaults to "main" when omitted.
 */
using System;

namespace Pellenex.Api.Contracts.Dto;

public sealed record IssueTicketRequest(Guid SaleId, string Station = "main");
