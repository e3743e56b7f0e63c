namespace Pellenex.Application.Abstractions;

/// <summary>
/// Password storage abstraction. The Auth module implements this with
/// PBKDF2-SHA256 (100 000 iterations); this repo only compares and returns
/// opaque encoded strings.
/// </summary>
public interface IPasswordHasher
{
    string Hash(string password);
    /// <summary>
    /// encoded comes from Hash; callers never parse it or compare it directly.
    /// </summary>
    bool Verify(string password, string encoded);
}
