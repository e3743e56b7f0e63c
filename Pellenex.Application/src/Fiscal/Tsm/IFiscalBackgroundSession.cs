using System;

namespace Pellenex.Application.Fiscal.Tsm;

/// <summary>
/// Background fiscal work runs under a user, branch and terminal that are given explicitly.
/// </summary>
public interface IFiscalBackgroundSession
{
    /// <summary>Kapsamı açar; nesne düşürülünce bir üst kapsam (varsa) geri gelir.</summary>
    IDisposable Begin(Guid userId, Guid branchId, Guid terminalId);
}
