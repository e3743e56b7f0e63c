/*
 * Immutable record holding a session Guid, UTC open time, terminal code.
 */
using System;

namespace Pellenex.Api.Contracts.Dto;

public sealed record OpenShiftResponse(Guid SessionId, DateTime OpenedAtUtc, string TerminalCode);
