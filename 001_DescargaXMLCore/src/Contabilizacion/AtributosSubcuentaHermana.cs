/*
 * Builds the attributes for a new subaccount by copying them from an existing sibling under the
 * same parent account, or reports which input is missing. Copiar picks the sibling from the
 * catalog, then prepares the name, and returns either the attributes or a missing-item label,
 * never both.
 */
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>Atributos fiscales y funcionales heredados por una subcuenta hermana.</summary>
public sealed record AtributosSubcuenta(
    string Nombre,
    string Tipo,
    int CtaMayor,
    bool CtaEfectivo,
    int? CodigoMoneda,
    int? DigAgrup,
    string CodigoSegmento,
    bool SegmentoEnMovimientos,
    int? Consume,
    string CodigoAgrupador,
    int? SistOrigen,
    string CodigoRubro,
    int IdCuentaHermana);

/// <summary>Resultado de copiar los atributos requeridos para crear una subcuenta hermana.</summary>
public sealed record ResultadoAtributosSubcuenta(AtributosSubcuenta? Atributos, string? Faltante);

/// <summary>Copia atributos entre cuentas hermanas del catálogo contable.</summary>
public static class AtributosSubcuentaHermana
{
    public const int LargoNombre = 50;
    public const string FaltanteAtributos = "atributos de la cuenta";
    public const string FaltanteNombre = "nombre de la cuenta";

    public static ResultadoAtributosSubcuenta Copiar(
        IReadOnlyList<CuentaCatalogoContable> catalogo,
        int idCuentaSuperior,
        string nombre)
    {
        // Only afectable, non-baja children of idCuentaSuperior qualify; the latest FechaRegistro
        // wins (null counts as oldest), and ties go to the higher IdCuenta, e.g. ids 10 and 12 on
        // the same date pick 12.
        var cuenta = catalogo
            .Where(c => c.IdCuentaSuperior == idCuentaSuperior && c.Afectable && !c.EsBaja)
            .OrderByDescending(c => c.FechaRegistro ?? DateTime.MinValue)
            .ThenByDescending(c => c.IdCuenta)
            .FirstOrDefault();
        // The sibling check comes first, so with no sibling a blank name still reports
        // FaltanteAtributos.
        if (cuenta == null)
            return new(null, FaltanteAtributos);

        var limpio = TextoContpaqi.Preparar(nombre, LargoNombre);
        if (limpio.Length == 0)
            return new(null, FaltanteNombre);

        // Every attribute except the name comes from the chosen sibling, whose IdCuenta is kept as
        // IdCuentaHermana.
        return new(new AtributosSubcuenta(
            limpio, cuenta.Tipo, cuenta.CtaMayor, cuenta.CtaEfectivo,
            cuenta.CodigoMoneda, cuenta.DigAgrup, cuenta.CodigoSegmento,
            cuenta.SegmentoEnMovimientos, cuenta.Consume, cuenta.CodigoAgrupador,
            cuenta.SistOrigen, cuenta.CodigoRubro, cuenta.IdCuenta), null);
    }
}
