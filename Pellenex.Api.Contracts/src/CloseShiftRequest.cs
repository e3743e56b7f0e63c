/*
 * Carries counted closing cash, optional note, and warning acknowledgement, defaulting false.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CloseShiftRequest(decimal ClosingCashCounted, string? Note, bool AcknowledgeWarnings = false);
