using Pellenex.Application.Abstractions;

namespace Pellenex.Application.Fiscal.Tsm;

/// <summary>Kapsamın POS oturumuna kullanıcı ve şubeyi yazar; düşürülünce öncekiler geri gelir. Terminal işlemin kendisinden okunur.</summary>
public sealed class FiscalBackgroundSession(IPosSession session) : IFiscalBackgroundSession
{
    public IDisposable Begin(Guid userId, Guid branchId, Guid terminalId)
    {
        var (user, name, branch) = (session.UserId, session.DisplayName, session.BranchId);
        session.SetUser(userId, name ?? "");
        session.SetBranch(branchId);
        return new Restore(() =>
        {
            if (user is { } u) session.SetUser(u, name ?? ""); else session.Clear();
            session.SetBranch(branch);
        });
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
