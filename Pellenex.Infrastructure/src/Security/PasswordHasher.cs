/*
 * Hashes and checks passwords with Argon2id and stores the salt and hash in one string split by
 * dollar signs. The instance methods forward to static versions, so code without an injected
 * hasher shares the same format.
 */
using System.Security.Cryptography;
using System.Text;
using Pellenex.Application.Abstractions;
using Konscious.Security.Cryptography;

namespace Pellenex.Infrastructure.Security;

public sealed class PasswordHasher : IPasswordHasher
{
    /// <summary>
    /// Changing any of these breaks existing hashes, because VerifyStatic takes only the salt and
    /// hash from the string and recomputes with the current values.
    /// </summary>
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 3;
    private const int MemorySizeKb = 65536;
    private const int Parallelism = 2;

    public string Hash(string password) => HashStatic(password);
    public bool Verify(string password, string encoded) => VerifyStatic(password, encoded);

    public static string HashStatic(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = ComputeHash(password, salt);
        // Yields v=19$m=65536,t=3,p=2$, then 24 Base64 characters of salt and 44 of hash. A fresh
        // salt on each call makes equal passwords encode differently.
        return $"v=19$m={MemorySizeKb},t={Iterations},p={Parallelism}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool VerifyStatic(string password, string encoded)
    {
        var parts = encoded.Split('$');
        // A string that does not split into exactly four parts is rejected without hashing.
        if (parts.Length != 4) return false;

        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var expected = Convert.FromBase64String(parts[3]);
            var actual = ComputeHash(password, salt);
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch
        {
            // Malformed Base64 ends up here as a failed match rather than an exception.
            return false;
        }
    }

    private static byte[] ComputeHash(string password, byte[] salt)
    {
        using var argon2 = new Argon2id(Encoding.UTF8.GetBytes(password))
        {
            Salt = salt,
            DegreeOfParallelism = Parallelism,
            MemorySize = MemorySizeKb,
            Iterations = Iterations
        };

        return argon2.GetBytes(HashSize);
    }
}
