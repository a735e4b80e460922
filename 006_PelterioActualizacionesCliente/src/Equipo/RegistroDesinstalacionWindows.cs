/*
 * Reads, writes and removes subkeys under the machine-wide Windows Uninstall key. Each method
 * opens the base key again and disposes it before returning.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Pelterio.Actualizaciones.Cliente.Equipo;

[SupportedOSPlatform("windows")]
public sealed class RegistroDesinstalacionWindows : IRegistroDesinstalacion
{
    private const string Ruta = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Registry64 forces the 64-bit view, so a 32-bit process is not redirected to WOW6432Node.
    /// </summary>
    private static RegistryKey Base() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    public IReadOnlyDictionary<string, object?>? Leer(string clave)
    {
        using var baseKey = Base();
        using var key = baseKey.OpenSubKey($@"{Ruta}\{clave}");
        if (key is null) return null;
        // Lookups ignore case, as registry value names do; a missing subkey returns null, not an
        // empty dictionary.
        return key.GetValueNames().ToDictionary(n => n, n => key.GetValue(n), StringComparer.OrdinalIgnoreCase);
    }

    public void Escribir(string clave, IReadOnlyDictionary<string, object?> valores)
    {
        using var baseKey = Base();
        using var key = baseKey.CreateSubKey($@"{Ruta}\{clave}", true);
        foreach (var (k, v) in valores)
            if (v is null) key.DeleteValue(k, false);
            else key.SetValue(k, v, v is int ? RegistryValueKind.DWord : RegistryValueKind.String);
    }

    public void Borrar(string clave)
    {
        using var baseKey = Base();
        // Passing false means a missing subkey is not an error.
        baseKey.DeleteSubKeyTree($@"{Ruta}\{clave}", false);
    }

    public IReadOnlyList<string> Claves()
    {
        using var baseKey = Base();
        using var key = baseKey.OpenSubKey(Ruta);
        return key?.GetSubKeyNames() ?? Array.Empty<string>();
    }
}
