/*
 * Computes the machine code once in the constructor from the Windows MachineGuid registry value
 * and the machine name, using MachineFingerprint.FromMachineGuid. GetMachineCode returns the
 * cached string.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Licensing;
using Microsoft.Win32;

namespace Pellenex.Infrastructure.Licensing;

public sealed class WindowsMachineFingerprintProvider : IMachineFingerprintProvider
{
    private readonly string _code;

    public WindowsMachineFingerprintProvider()
    {
        var machineGuid = ReadMachineGuid();
        _code = MachineFingerprint.FromMachineGuid(machineGuid, Environment.MachineName);
    }

    public string GetMachineCode() => _code;

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the same key as a 64-bit one instead of
            // a redirected view.
            using var baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            // Any failure, such as no registry, denied access or a missing key, gives null, which
            // is passed on to FromMachineGuid as is.
            return null;
        }
    }
}
