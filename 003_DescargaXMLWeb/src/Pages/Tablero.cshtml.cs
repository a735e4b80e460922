using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages;

/// <summary>
/// Ligas con filtros preseleccionados del tablero de control a las páginas de CFDI y del IVA, para ver el detalle sin volver a capturar. Las fechas van en el formato que esas páginas aceptan por la URL.
/// </summary>
public static class LigasTablero
{
    /// <summary>
    /// The invariant culture keeps the yyyy-MM-dd format the target pages read from the URL,
    /// whatever the server culture.
    /// </summary>
    static string F(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Both ends are whole days and inclusive. For month 2 of a leap year the end is day 29.
    /// </summary>
    static (DateTime, DateTime) Mes(int anio, int mes) => (new DateTime(anio, mes, 1), new DateTime(anio, mes, DateTime.DaysInMonth(anio, mes)));

    /// <summary>
    /// Liga a la pantalla de CFDI con filtros ya puestos.
    /// </summary>
    public static string Historial(int empresaId, DateTime inicio, DateTime fin, SentidoFiltro sentido, IEnumerable<string> tipos,
        string rfcContraparte = null, UsosPorSentido usos = null, EstatusCfdiFiltro estatus = EstatusCfdiFiltro.Todos)
    {
        // Filtrado=true marks the link as an applied filter. Sentido and Estatus go as enum names.
        var partes = new List<string>
        {
            "Filtrado=true",
            $"EmpresaIds={empresaId}",
            "Desde=" + F(inicio),
            "Hasta=" + F(fin),
            $"Sentido={sentido}"
        };
        // Each type becomes a repeated TiposComprobante parameter. An empty sequence adds none.
        partes.AddRange(tipos.Select(t => "TiposComprobante=" + Uri.EscapeDataString(t)));
        // A null usos means all uses. Only the side that matches the direction is sent.
        partes.AddRange(UsosDeLado(usos ?? UsosPorSentido.Todas, sentido));
        partes.Add($"Estatus={estatus}");

        // A blank RFC is left out, so the list is not limited to one counterparty.
        if (!string.IsNullOrWhiteSpace(rfcContraparte))
        {
            partes.Add("RfcContraparte=" + Uri.EscapeDataString(rfcContraparte));
        }

        return "/Cfdis?" + string.Join("&", partes);
    }

    /// <summary>
    /// Liga al reporte del IVA con el periodo ya puesto.
    /// </summary>
    public static string Iva(int empresaId, DateTime inicio, DateTime fin, UsosPorSentido usos = null, bool importacion = true)
    {
        // ConsiderarNotas is always true here. Importacion defaults to true unless the caller
        // turns it off.
        return $"/Reportes/Iva?Filtrado=true&EmpresaIds={empresaId}&FechaInicio={F(inicio)}&FechaFin={F(fin)}&ConsiderarNotas=true"
            + $"&Importacion={(importacion ? "true" : "false")}"
            + string.Concat(SeleccionListaWeb.ParametrosUsos(usos ?? UsosPorSentido.Todas).Select(p => "&" + p));
    }

    /// <summary>
    /// Arma la liga a los CFDI de ingreso y egreso emitidos o recibidos en un mes.
    /// </summary>
    public static string Netos(int empresaId, int anio, int mes, bool emitidos, UsosPorSentido usos = null)
    {
        var (inicio, fin) = Mes(anio, mes);
        // Only income (I) and expense (E) vouchers are counted as net amounts.
        return Historial(empresaId, inicio, fin, emitidos ? SentidoFiltro.Emitidas : SentidoFiltro.Recibidas, new[] { "I", "E" }, usos: usos);
    }

    /// <summary>
    /// Arma la liga a los CFDI de nómina emitidos en un mes completo.
    /// </summary>
    public static string NominaMes(int empresaId, int anio, int mes, UsosPorSentido usos = null)
    {
        var (inicio, fin) = Mes(anio, mes);
        return Historial(empresaId, inicio, fin, SentidoFiltro.Emitidas, new[] { "N" }, usos: usos);
    }

    /// <summary>
    /// Arma la liga al IVA de un mes completo.
    /// </summary>
    public static string IvaMes(int empresaId, int anio, int mes, UsosPorSentido usos = null, bool importacion = true)
    {
        var (inicio, fin) = Mes(anio, mes);
        return Iva(empresaId, inicio, fin, usos, importacion);
    }

    /// <summary>
    /// Liga al historial filtrado a un tipo de comprobante del periodo del tablero, emitidos o recibidos.
    /// </summary>
    public static string Caja(int empresaId, DatosTablero d, bool emitidos, string tipo, UsosPorSentido usos = null)
    {
        // The period comes from the dashboard data, not from a single month.
        return Historial(empresaId, d.Inicio, d.Fin, emitidos ? SentidoFiltro.Emitidas : SentidoFiltro.Recibidas, new[] { tipo }, usos: usos);
    }

    /// <summary>
    /// Liga al listado de los CFDI de un cliente o proveedor de la gráfica.
    /// </summary>
    public static string Top(int empresaId, DatosTablero d, bool clientes, string rfc, UsosPorSentido usos = null)
    {
        // Clients map to issued vouchers and suppliers to received ones. The RFC becomes the
        // counterparty filter.
        return Historial(empresaId, d.Inicio, d.Fin, clientes ? SentidoFiltro.Emitidas : SentidoFiltro.Recibidas, new[] { "I", "E" }, rfc, usos);
    }

    /// <summary>
    /// Parámetros de usos según el sentido: en sentido específico pasa solo el del propio lado; si no, los de ambos.
    /// </summary>
    static IEnumerable<string> UsosDeLado(UsosPorSentido u, SentidoFiltro sentido) => sentido switch
    {
        SentidoFiltro.Emitidas => SeleccionListaWeb.Parametros("UsosEmitidas", "UsosEmitidasExcluidos", u.Emitidas),
        SentidoFiltro.Recibidas => SeleccionListaWeb.Parametros("UsosRecibidas", "UsosRecibidasExcluidos", u.Recibidas),
        _ => SeleccionListaWeb.ParametrosUsos(u)
    };
}
