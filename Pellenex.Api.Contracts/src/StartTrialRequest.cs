/*
 * Immutable request record holding a single module name string.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record StartTrialRequest(string Module);
