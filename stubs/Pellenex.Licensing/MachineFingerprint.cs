// STAND-IN for the maker's licence assembly: the machine code, computed from the inputs it is given.
using System.Security.Cryptography;
using System.Text;

namespace Pellenex.Licensing;

public static class MachineFingerprint
{
    /// <summary>A stable code for this machine: a hash of the machine GUID (may be null) and host name.</summary>
    public static string FromMachineGuid(string? machineGuid, string machineName)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{machineGuid}|{machineName}".ToUpperInvariant()));
        var hex = Convert.ToHexString(hash, 0, 10);
        return string.Join('-', Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }
}
