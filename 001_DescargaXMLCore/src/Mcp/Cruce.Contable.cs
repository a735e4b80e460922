using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DescargaXML.Core.Mcp;

/// <summary>UUID de movimiento desconocido para esta API con contexto inmediato.</summary>
/// <param name="Uuid">UUID del movimiento.</param>
/// <param name="Estado">Estado del UUID.</param>
/// <param name="Cuentas">Cuentas afectadas por el movimiento.</param>
public sealed record UuidDesconocidoMcp(string Uuid, string Estado, string Base, string? Poliza, DateTime? FechaPoliza, string Periodo, bool TocaBanco, string Nivel, IReadOnlyList<CuentaUuidMcp> Cuentas);

/// <summary>Cruce de reconciliación y auditoría contable de una empresa MCP.</summary>
/// <param name="EmpresaId">Identificador de la empresa.</param>
/// <param name="Rfc">RFC de la empresa.</param>
/// <param name="Desde">Inicio del periodo.</param>
/// <param name="Hasta">Fin del periodo.</param>
/// <param name="Seccion">Sección de salida seleccionada.</param>
/// <param name="Estado">Estado del cruce.</param>
/// <param name="Mensaje">Explicación del estado.</param>
/// <param name="BasesLeidas">Bases contables leídas.</param>
/// <param name="Avisos">Advertencias de datos incompletos o inconsistentes.</param>
/// <param name="Resumen">Resumen del cruce dentro del periodo.</param>
/// <param name="Cuentas">Página de cuentas de la sección.</param>
/// <param name="Cfdi">Página de CFDI.</param>
/// <param name="MovimientosSinUuid">Página de movimientos sin UUID.</param>
/// <param name="UuidsDesconocidos">Página de UUID desconocidos.</param>
public sealed record CruceContableMcp(int EmpresaId, string Rfc, string Desde, string Hasta, string Seccion, string Estado, string Mensaje, IReadOnlyList<string> BasesLeidas, IReadOnlyList<string> Avisos, ResumenCruceMcp Resumen, PaginaCruceMcp<CuentaCruceMcp> Cuentas, PaginaCruceMcp<CfdiCruceMcp> Cfdi, PaginaCruceMcp<MovimientoSinUuidMcp> MovimientosSinUuid, PaginaCruceMcp<UuidDesconocidoMcp> UuidsDesconocidos);

/// <summary>
/// Page cursor "cruce1.{position}.{fingerprint}", encoded as unpadded base64url.
/// </summary>
internal static class CursorCruceMcp
{
    /// <summary>
    /// Changing this value invalidates every cursor already issued.
    /// </summary>
    private const string Version = "cruce1";

    public static string Escribir(int posicion, string huella)
    {
        return Codificar(string.Join('.', Version, posicion.ToString(CultureInfo.InvariantCulture), huella));
    }

    public static int Leer(string cursor, string huella)
    {
        try
        {
            var partes = Encoding.UTF8.GetString(Decodificar(cursor)).Split('.');
            // The cursor is rejected unless it was written for the same version and the same query
            // fingerprint. A fingerprint containing '.' would split into extra parts and always
            // fail.
            if (partes.Length != 3 || partes[0] != Version || partes[2] != huella)
            {
                throw new CursorMcpInvalidoException();
            }
            var posicion = int.Parse(partes[1], CultureInfo.InvariantCulture);
            // int.Parse accepts a sign, so negative positions are refused here.
            if (posicion < 0)
            {
                throw new CursorMcpInvalidoException();
            }
            return posicion;
        }
        catch (FormatException) { throw new CursorMcpInvalidoException(); }
        catch (ArgumentException) { throw new CursorMcpInvalidoException(); }
        catch (OverflowException) { throw new CursorMcpInvalidoException(); }
    }

    private static string Codificar(string texto)
    {
        var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(texto));
        // Base64url without padding, so the cursor holds only URL characters.
        return base64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static byte[] Decodificar(string cursor)
    {
        var base64 = cursor.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding that Codificar trims, e.g. a 6-character cursor gets 2. A
        // length of 4n+1 cannot be valid and fails as FormatException.
        base64 = base64.PadRight(base64.Length + ((4 - (base64.Length % 4)) % 4), '=');
        return Convert.FromBase64String(base64);
    }
}
