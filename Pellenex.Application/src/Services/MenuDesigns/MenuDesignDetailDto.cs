using System;
using System.Text.Json;

namespace Pellenex.Application.Services.MenuDesigns;

/// <summary>Menü tasarımının belgesiyle birlikte ayrıntısı.</summary>
public sealed record MenuDesignDetailDto(
    Guid Id,
    string Name,
    string Kind,
    JsonElement Document,
    bool HasLogo,
    string? LogoContentType,
    long RowVersion,
    DateTime UpdatedAtUtc);
