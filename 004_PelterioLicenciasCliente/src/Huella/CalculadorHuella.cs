/*
 * Turns a machine identifier into a stable fingerprint: prefixed, hashed with SHA-256 and written
 * as 64 lowercase hex characters.
 */
using System.Text;

using System.Security.Cryptography;

namespace Pelterio.Licencias.Cliente.Huella;

public static class CalculadorHuella
{

    private const string Prefijo = "pelterio-licencias-v1";

    public static string Calcular(string machineGuid)
    {
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            throw new ArgumentException("El MachineGuid está vacío.", nameof(machineGuid));
        }

        // With this step, " ABC-1 " and "abc-1" give the same fingerprint.
        var canonico = machineGuid.Trim().ToLowerInvariant();
        var resumen = SHA256.HashData(Encoding.UTF8.GetBytes(Prefijo + canonico));
        return Convert.ToHexString(resumen).ToLowerInvariant();
    }

}
