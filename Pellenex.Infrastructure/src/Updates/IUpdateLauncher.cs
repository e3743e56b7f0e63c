/*
 * Takes an executable path and a single arguments string.
 */
namespace Pellenex.Infrastructure.Updates;

public interface IUpdateLauncher
{
    void Launch(string exePath, string arguments);
}
