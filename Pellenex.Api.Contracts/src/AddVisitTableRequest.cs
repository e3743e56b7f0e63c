/*
 * Positional record naming a table to add, plus an optional request id.
 */
using System;

namespace Pellenex.Api.Contracts.Dto
{
    public sealed record AddVisitTableRequest(Guid TableId, Guid? RequestId = null);
}
