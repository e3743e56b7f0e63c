/*
 * Record whose only field is an optional request id, null when omitted.
 */
using System;

namespace Pellenex.Api.Contracts.Dto
{
    public sealed record RemoveVisitTableRequest(Guid? RequestId = null);
}
