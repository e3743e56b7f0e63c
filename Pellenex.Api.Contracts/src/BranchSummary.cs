using System;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>Şube/işletme seçimi için sade projeksiyon.</summary>
public sealed record BranchSummary(Guid Id, string Code, string Name, bool IsDefault);
