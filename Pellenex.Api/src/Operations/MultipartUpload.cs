/*
 * Streams one file part of a multipart/form-data request to a path on disk and returns its byte
 * length as a result. It raises the request body limit and checks the content type and boundary.
 * It then walks the sections with MultipartReader until it finds a file part whose field name
 * matches, draining any other parts. Limit breaches from the reader or the server give the same
 * too-large failure, and an empty file or a missing field is also a failure.
 */
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Pellenex.Api.Operations;

/// <summary>
/// Multipart bir istekten tek bir dosya alanını, belleğe almadan diske yazar.
/// </summary>
internal static class MultipartUpload
{
    private const long OneMb = 1024L * 1024L;

    public static async Task<Result<long>> SaveFileAsync(HttpRequest request, string fieldName, string targetPath, long maxBytes, CancellationToken ct)
    {
        // Gövde üst sınırı: dosya sınırı + multipart başlıkları için bir MB pay.
        IHttpMaxRequestBodySizeFeature? bodySize = request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (bodySize is { IsReadOnly: false })
        {
            // With maxBytes of 100 MB the body may reach 101 MB; the setting is skipped when the
            // feature is missing or already read-only.
            bodySize.MaxRequestBodySize = maxBytes + OneMb;
        }

        if (!MediaTypeHeaderValue.TryParse(request.ContentType, out MediaTypeHeaderValue? contentType)
            || !string.Equals(contentType.MediaType.Value, "multipart/form-data", StringComparison.OrdinalIgnoreCase))
        {
            return Result.Failure<long>(Error.Validation("İstek multipart/form-data olmalı (dosya alanı: file)."));
        }

        string? boundary = HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;
        if (string.IsNullOrWhiteSpace(boundary))
        {
            return Result.Failure<long>(Error.Validation("Multipart sınırı (boundary) eksik."));
        }

        Error tooLarge = Error.Unprocessable($"Yedek dosyası çok büyük (en fazla {maxBytes / OneMb} MB).");
        try
        {
            // BodyLengthLimit caps each section's body, and the reader reports a breach with
            // InvalidDataException, which is caught below.
            var reader = new MultipartReader(boundary, request.Body) { BodyLengthLimit = maxBytes };
            MultipartSection? section;
            while ((section = await reader.ReadNextSectionAsync(ct).ConfigureAwait(false)) is not null)
            {
                // The field name must match exactly, including case; the first matching file part
                // ends the method, so later parts are never read.
                if (ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out ContentDispositionHeaderValue? disposition)
                    && disposition.IsFileDisposition()
                    && string.Equals(HeaderUtilities.RemoveQuotes(disposition.Name).Value, fieldName, StringComparison.Ordinal))
                {
                    long length;
                    // FileMode.Create truncates any existing file at the target path; an empty or
                    // failed write leaves the file on disk for the caller to delete.
                    await using (var fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                    {
                        await section.Body.CopyToAsync(fs, ct).ConfigureAwait(false);
                        length = fs.Length;
                    }

                    return length == 0
                        ? Result.Failure<long>(Error.Unprocessable("Yedek dosyası boş."))
                        : Result.Success(length);
                }

                // İstenmeyen bölüm: okunup geçilir.
                await section.Body.DrainAsync(ct).ConfigureAwait(false);
            }
        }
        catch (InvalidDataException)
        {
            return Result.Failure<long>(tooLarge);
        }
        catch (BadHttpRequestException ex) when (ex.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            // The server raises this when the whole body exceeds the MaxRequestBodySize set above.
            return Result.Failure<long>(tooLarge);
        }

        return Result.Failure<long>(Error.Unprocessable("Yedek dosyası (file alanı) gönderilmedi."));
    }
}
