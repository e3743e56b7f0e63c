/*
 * Immutable record holding one snapshot of the agent's state and its device's connection.
 */
namespace Pellenex.Fiscal.Contracts;

public sealed record FiscalAgentStatus(
    string AgentVersion,
    string Driver,
    bool DeviceConnected,
    string DeviceSerialNo,
    bool Busy,
    int UnackedResults,
    string Message);
