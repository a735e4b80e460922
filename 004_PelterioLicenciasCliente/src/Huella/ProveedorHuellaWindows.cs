/*
 * Reads the Windows MachineGuid from the local-machine registry and hashes it with
 * CalculadorHuella. It throws InvalidOperationException when the key or a string value is missing.
 */
using Microsoft.Win32;

namespace Pelterio.Licencias.Cliente.Huella;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ProveedorHuellaWindows : IProveedorHuella
{

    public string ObtenerHuella()
    {
        // The 64-bit view is requested explicitly, so a 32-bit process reads the real key rather
        // than its redirected copy.
        using var cryptography = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")
            ?? throw new InvalidOperationException("No se encontró la llave de registro de Cryptography.");
        var machineGuid = cryptography.GetValue("MachineGuid") as string
            ?? throw new InvalidOperationException("No se encontró MachineGuid en el registro.");

        return CalculadorHuella.Calcular(machineGuid);
    }

}
