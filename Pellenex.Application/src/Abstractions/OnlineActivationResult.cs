/*
 * Holds an online activation's status, message and optional warning, with success derived from
 * status.
 */
namespace Pellenex.Application.Abstractions;

public sealed record OnlineActivationResult(
    OnlineActivationStatus Status,
    string Message,
    string? Warning = null)
{
    /// <summary>
    /// Only Status decides success; a warning does not change it.
    /// </summary>
    public bool Success => Status == OnlineActivationStatus.Success;
}
