using System;
using System.Collections.Generic;

namespace Pellenex.Fiscal.Contracts;

/// <summary>Read-only survey of a fiscal body.</summary>
public sealed record FiscalDeviceInfo(
    string Vendor, string Model, string SerialNo, string FirmwareVersion,
    IReadOnlyList<FiscalSection> Sections, DateTime ReadAtUtc, string? AgentPublicKey = null);
