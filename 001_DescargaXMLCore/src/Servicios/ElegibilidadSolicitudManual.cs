namespace DescargaXML.Core.Servicios;

using System.Security.Cryptography;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Seguridad;

/// <summary>
/// Decide qué empresas puede procesar el botón "Todas las empresas": no se solicita a
/// ninguna empresa sin e.firma utilizable.
/// </summary>
public static class ElegibilidadSolicitudManual
{
    public static Resultado Evaluar(IEnumerable<Empresa> empresas, DateTime ahoraUtc)
    {
        var elegibles = new List<int>();
        var omitidas = new List<Omitida>();

        // Sorting by Id keeps both lists in ascending Id order, as Resultado documents for
        // Elegibles.
        foreach (var empresa in empresas.OrderBy(e => e.Id))
        {
            var motivo = MotivoOmision(empresa, ahoraUtc);
            if (motivo is null)
                elegibles.Add(empresa.Id);
            else
                omitidas.Add(new Omitida(empresa.Id, NombreVisible(empresa), motivo));
        }

        return new Resultado(elegibles, omitidas);
    }

    /// <summary>Null si la empresa sí se puede solicitar; si no, el motivo para mostrarlo.</summary>
    private static string? MotivoOmision(Empresa empresa, DateTime ahoraUtc)
    {
        // Inactivity is checked first, so an inactive company reports "inactiva" even when its
        // e.firma is also incomplete.
        if (!empresa.Activa)
            return "inactiva";

        // An empty byte array or empty password counts as missing.
        if (empresa.CertificadoCer is not { Length: > 0 }
            || empresa.LlavePrivadaKey is not { Length: > 0 }
            || string.IsNullOrEmpty(empresa.PasswordLlaveCifrada))
            return "sin e.firma completa (.cer, .key y contraseña)";

        try
        {
            // Only the .cer is validated; the .key and password are only checked for presence.
            ValidadorEfirma.ValidarCertificado(empresa.CertificadoCer, ahoraUtc);
            return null;
        }
        catch (ArgumentException ex)
        {
            // Los mensajes de ValidadorEfirma ya están pensados para el usuario; se pasan tal cual.
            return ex.Message;
        }
        catch (CryptographicException)
        {
            return "el .cer no se puede leer";
        }
    }

    /// <summary>
    /// Falls back to the RFC when the business name is null, empty or whitespace.
    /// </summary>
    private static string NombreVisible(Empresa empresa) =>
        string.IsNullOrWhiteSpace(empresa.RazonSocial) ? empresa.Rfc : empresa.RazonSocial;

    /// <param name="Elegibles">Ids, en orden ascendente.</param>
    public sealed record Resultado(IReadOnlyList<int> Elegibles, IReadOnlyList<Omitida> Omitidas);

    public sealed record Omitida(int EmpresaId, string Nombre, string Motivo);
}
