/*
 * Pairs a code and message with the nested warnings record.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record ShiftCloseConfirmationRequiredResponse(
    string Code,
    string Message,
    ShiftCloseWarningsResponse Warnings);
