/*
 * Supplies PdfSharpCore with font data: ResolveTypeface turns a family name and style into a face
 * name, and GetFont later turns that face name into font bytes. Selawik faces come from resources
 * embedded in this assembly. A face name starting with "win:" carries a font file name found in
 * the Windows font registry, which is then read from the system Fonts folder. Families are tried
 * in order: the two Selawik names, then PdfSharpCore's platform resolver, then registry lookups
 * for Consolas and Segoe UI, and anything left ends in Selawik.
 */
namespace DescargaXML.Core.Pdf.Fuentes;

using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using PdfSharpCore.Fonts;

internal sealed class ResolvedorFuentes : IFontResolver
{
    public const string Selawik = "Selawik";
    public const string SelawikSemibold = "Selawik Semibold";

    // Prefijo de las fuentes que salen del equipo.
    private const string PrefijoWindows = "win:";
    private const string Consolas = "Consolas";
    private const string CourierNew = "Courier New";

    // Solo para las pruebas: hace falta poder fingir que el equipo no tiene
    // ninguna fuente.
    internal static Func<string, bool, bool, string>? BuscadorDeArchivoParaPruebas;

    public string DefaultFontName => Selawik;

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        if (string.Equals(familyName, Selawik, StringComparison.OrdinalIgnoreCase))
            return InfoSelawik(bold);
        if (string.Equals(familyName, SelawikSemibold, StringComparison.OrdinalIgnoreCase))
            return new FontResolverInfo("selawksb");

        // Any other family is first offered to PdfSharpCore's platform resolver, and only a null
        // result falls through to the registry and Selawik fallbacks.
        var propia = PlatformFontResolver.ResolveTypeface(familyName, bold, italic);
        if (propia is not null)
            return propia;

        // Consolas tries its own registry file, then Courier New through the platform resolver,
        // then Selawik, so the result is never null.
        if (string.Equals(familyName, Consolas, StringComparison.OrdinalIgnoreCase))
            return ResolverFuenteDeWindows(familyName, bold, italic)
                ?? PlatformFontResolver.ResolveTypeface(CourierNew, bold, italic)
                ?? InfoSelawik(bold);
        if (string.Equals(familyName, "Segoe UI", StringComparison.OrdinalIgnoreCase))
            return ResolverFuenteDeWindows(familyName, bold, italic)
                ?? InfoSelawik(bold);

        return InfoSelawik(bold);
    }

    public byte[] GetFont(string faceName)
    {
        if (faceName.StartsWith(PrefijoWindows, StringComparison.Ordinal))
            return LeerArchivoDeWindows(faceName[PrefijoWindows.Length..]) ?? LeerSelawik("selawk");

        // Any face name other than the bold and semibold ones, including an unknown one, gets
        // regular Selawik.
        var nombre = faceName is "selawksb" or "selawkb" ? faceName : "selawk";
        return LeerSelawik(nombre);
    }

    private static FontResolverInfo InfoSelawik(bool bold)
        => new(bold ? "selawkb" : "selawk");

    private static byte[] LeerSelawik(string faceName)
    {
        var recurso = "DescargaXML.Core.Pdf.Recursos.Fuentes." + faceName + ".ttf";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(recurso)
            ?? throw new InvalidOperationException("Falta el recurso de fuente " + recurso + ".");
        using var copia = new MemoryStream();
        stream.CopyTo(copia);
        return copia.ToArray();
    }

    private static FontResolverInfo? ResolverFuenteDeWindows(string familyName, bool bold, bool italic)
    {
        var archivo = BuscarArchivoDeFuente(familyName, bold, italic);
        if (archivo is not null)
            return new FontResolverInfo(PrefijoWindows + archivo);
        var regular = BuscarArchivoDeFuente(familyName, false, false);
        // With no styled file, the regular file is used and the bold and italic flags ask
        // PdfSharpCore to simulate the style.
        return regular is null ? null : new FontResolverInfo(PrefijoWindows + regular, bold, italic);
    }

    private static string? BuscarArchivoDeFuente(string familyName, bool bold, bool italic)
    {
        // Copied to a local first, so the null check and the call use the same delegate.
        var fingido = BuscadorDeArchivoParaPruebas;
        if (fingido is not null)
            return fingido(familyName, bold, italic);

        if (!OperatingSystem.IsWindows())
            return null;
        using var claveDeFuentes = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
        if (claveDeFuentes is null)
            return null;
        var sufijo = (bold, italic) switch
        {
            (true, true) => " Bold Italic",
            (true, false) => " Bold",
            (false, true) => " Italic",
            _ => "",
        };
        // For example, Consolas bold looks up "Consolas Bold (TrueType)" and then "Consolas Bold
        // (OpenType)"; the value read is later joined to the Fonts folder path.
        return (claveDeFuentes.GetValue(familyName + sufijo + " (TrueType)") as string)
            ?? (claveDeFuentes.GetValue(familyName + sufijo + " (OpenType)") as string);
    }

    private static byte[]? LeerArchivoDeWindows(string nombreArchivo)
    {
        var carpeta = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        // An empty path means the system reports no Fonts folder, so the caller falls back to
        // Selawik.
        if (carpeta.Length == 0)
            return null;
        var ruta = Path.Combine(carpeta, nombreArchivo);
        return File.Exists(ruta) ? File.ReadAllBytes(ruta) : null;
    }
}
