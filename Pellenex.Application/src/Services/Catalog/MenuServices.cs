/*
 * Result records carrying the menu hash and last publish details, a published menu's version and
 * content hash, and validation issues.
 */
namespace Pellenex.Application.Services.Catalog;

public sealed record MenuInfoResult(
    string MenuHash,
    DateTime GeneratedAtUtc,
    int? LastPublishedVersion,
    DateTime? LastPublishedAtUtc);
public sealed record PublishedMenuResult(int Version, DateTime PublishedAtUtc, string ContentHash);
/// <summary>
/// Product and group ids are both nullable, so an issue can refer to either, both or neither.
/// </summary>
public sealed record MenuValidationIssue(
    string Severity,
    string Code,
    Guid? ProductId,
    Guid? GroupId,
    string Message);
