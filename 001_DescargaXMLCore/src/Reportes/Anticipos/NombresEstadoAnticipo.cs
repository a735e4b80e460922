/*
 * Maps advance-payment states and document roles to display labels and CSS class strings, and
 * defines the immutable records a view reads directly. A result holds one section for issued
 * documents and one for received ones. Each section lists advance statements, totals and
 * applications without a usable advance. Empty results reuse shared static instances.
 */
using System.Collections.Generic;
using System.Linq;

namespace DescargaXML.Core.Reportes.Anticipos;

public static class NombresAnticipo
{
    /// <summary>
    /// Any state without an explicit label falls back to the enum member's name.
    /// </summary>
    public static string Estado(EstadoAnticipo e) => e switch
    {
        EstadoAnticipo.SinAplicar => "Sin aplicar",
        EstadoAnticipo.FaltaEgreso => "Falta egreso",
        EstadoAnticipo.ImportesNoCuadran => "Importes no cuadran",
        EstadoAnticipo.Cerrado => "Cerrado",
        EstadoAnticipo.AplicadoParcialmente => "Aplicado parcialmente",
        _ => e.ToString()
    };

    /// <summary>
    /// Only Cerrado gets the ok class, and SinAplicar and AplicadoParcialmente get the alert class.
    /// Every other state, including FaltaEgreso and ImportesNoCuadran, gets the error class.
    /// </summary>
    public static string ClaseEstado(EstadoAnticipo e) => e switch
    {
        EstadoAnticipo.Cerrado => "dx-estado dx-estado-ok",
        EstadoAnticipo.SinAplicar or EstadoAnticipo.AplicadoParcialmente => "dx-estado dx-estado-alerta",
        _ => "dx-estado dx-estado-error"
    };

    public static string Papel(PapelDocumento p) => p switch
    {
        PapelDocumento.Anticipo => "Anticipo",
        PapelDocumento.Factura => "Factura de ingreso",
        PapelDocumento.Egreso => "Egreso",
        PapelDocumento.Devolucion => "Devolución",
        _ => p.ToString()
    };
}

// ============================================================
// Secciones agregadas — las que la vista consume directamente
// ============================================================

public sealed record SeccionAnticipos(
    IReadOnlyList<AnticipoEstadoCuenta> Anticipos,
    IReadOnlyList<TotalAnticipos> Totales,
    IReadOnlyList<AplicacionSinAnticipo> SinAnticipo)
{
    /// <summary>
    /// One shared empty section whose three lists come from empty collection expressions.
    /// </summary>
    public static SeccionAnticipos Vacia { get; } =
        new([], [], []);

    /// <summary>
    /// Scans the list on every call, so the count reflects the current contents.
    /// </summary>
    public int Cuantos(EstadoAnticipo e) =>
        Anticipos.Count(a => a.Estado == e);
}

public sealed record ResultadoAnticipos(
    SeccionAnticipos Emitidas,
    SeccionAnticipos Recibidas)
{
    public static ResultadoAnticipos Vacio { get; } =
        new(SeccionAnticipos.Vacia, SeccionAnticipos.Vacia);
}

public sealed record AplicacionSinAnticipo(
    int CfdiId,
    string Uuid,
    System.DateTime Fecha,
    string SerieFolio,
    string RfcContraparte,
    string NombreContraparte,
    string Moneda,
    decimal Total,
    IReadOnlyList<string> UuidsNoDescargados,
    IReadOnlyList<string> UuidsCancelados,
    string Lado)
{
    /// <summary>Los no descargados seguidos de los cancelados.</summary>
    public IReadOnlyList<string> UuidsAnticipo =>
        UuidsNoDescargados.Concat(UuidsCancelados).ToList();

    /// <summary>
    /// One not-downloaded UUID plus one cancelled UUID gives "No descargado; Cancelado sin
    /// sustituto". Both lists empty gives an empty string.
    /// </summary>
    public string TextoSituacion
    {
        get
        {
            var partes = new List<string>();
            if (UuidsNoDescargados.Count > 0) partes.Add("No descargado");
            if (UuidsCancelados.Count > 0) partes.Add("Cancelado sin sustituto");
            return string.Join("; ", partes);
        }
    }
}
