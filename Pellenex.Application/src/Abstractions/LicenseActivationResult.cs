/*
 * Outcome of a license activation, with an optional reason text.
 */
namespace Pellenex.Application.Abstractions;

public sealed record LicenseActivationResult(bool Success, string Reason = "");
