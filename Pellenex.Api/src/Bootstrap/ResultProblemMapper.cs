using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.AspNetCore.Http;

namespace Pellenex.Api.Bootstrap;

// Standardized error mapping: a stable error code → status mapping and an RFC 7807
// problem body that always carries the machine code.
public static class ResultProblemMapper
{
    // Status by stable error code; code strings are the contract stored on errors.
    public static IResult ToProblem(this Error error)
    {
        // Codes are matched exactly and case-sensitively. Any unlisted code, including a newly
        // added one, falls through to 500. Several domain codes share 409, for example
        // "shift_required".
        var (status, title) = error.Code switch
        {
            "validation" => (400, "Validation failed"),
            "not_found" => (404, "Not found"),
            "unprocessable" or "unmapped_products" => (422, "Unprocessable"),
            "conflict" or "hq_owned" or "catalog_changed" or "menu_invalid" or "shift_required" => (409, "Conflict"),
            "unauthorized" => (401, "Unauthorized"),
            "forbidden" => (403, "Forbidden"),
            "unavailable" => (503, "Service unavailable"),
            _ => (500, "Unexpected error")
        };
        // The type field carries the raw error code, so clients branch on it rather than on the
        // title. Extensions go into a new dictionary; null extensions add none.
        return Results.Problem(
            detail: error.Message,
            statusCode: status,
            title: title,
            type: error.Code,
            extensions: error.Extensions is null
                ? null
                : new Dictionary<string, object?>(error.Extensions));
    }

    // Bridges a failed Result to the uniform problem body; the success branch shapes
    // the 2xx response.
    public static IResult Match<T>(this Result<T> result, Func<T, IResult> onSuccess)
        => result.IsSuccess ? onSuccess(result.Value!) : result.Error!.ToProblem();
}
