/*
 * Persists one AI key: Save stores it, Load may return null, Delete removes it.
 */
namespace Pellenex.Application.Services.Ai;

public interface IAiKeyStore
{
    void Save(string key);
    string? Load();
    void Delete();
}
