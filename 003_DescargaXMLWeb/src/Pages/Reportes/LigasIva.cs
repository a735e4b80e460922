using System;
using System.Collections.Generic;
using System.Globalization;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages.Reportes;

/// <summary>
/// Ligas al listado de CFDI para ver el detalle de una cifra del reporte de IVA: el trasladado
/// (emitidas vigentes) o el de recibidas vigentes, en el mes de la fila.
/// </summary>
public static class LigasIva
{
  /// <summary>
  /// La cifra del mes llevada al listado de CFDI, acotada al mes dentro del rango del reporte
  /// y con los filtros de formas de pago, usos y contrapartes del reporte.
  /// </summary>
  public static string Historial(IvaPorMes fila, bool trasladado, ImpuestoIvaFiltro impuesto,
      DateTime fechaInicio, DateTime fechaFin,
      SeleccionLista formas, UsosPorSentido usos, SeleccionLista contrapartes,
      bool considerarNotas)
  {
    // The row's month runs from day 1 to its last day; DaysInMonth gives 29 for a leap February.
    DateTime ini = new(fila.Anio, fila.Mes, 1);
    DateTime fin = new(fila.Anio, fila.Mes, DateTime.DaysInMonth(fila.Anio, fila.Mes));
    // Clip the month to the report range by date only: for month 3 with a range starting on day
    // 10, the link covers days 10 to 31.
    DateTime desde = ini > fechaInicio.Date ? ini : fechaInicio.Date;
    DateTime hasta = fin < fechaFin.Date ? fin : fechaFin.Date;
    SentidoFiltro sentido = trasladado ? SentidoFiltro.Emitidas : SentidoFiltro.Recibidas;

    List<string> datos = new()
    {
      "Filtrado=true",
      $"EmpresaIds={fila.EmpresaId}",
      "Desde=" + F(desde),
      "Hasta=" + F(hasta),
      $"Sentido={sentido}",
      "Estatus=Vigentes",
      $"ImpuestoIva={impuesto}",
    };
    datos.AddRange(SeleccionListaWeb.Parametros("FormasPago", "FormasPagoExcluidas", formas));
    // Only the usage filter for the matching direction goes along: emitted for the transferred
    // figure, received otherwise.
    datos.AddRange(trasladado
      ? SeleccionListaWeb.Parametros("UsosEmitidas", "UsosEmitidasExcluidos", usos.Emitidas)
      : SeleccionListaWeb.Parametros("UsosRecibidas", "UsosRecibidasExcluidos", usos.Recibidas));
    datos.AddRange(SeleccionListaWeb.Parametros("Contrapartes", "ContrapartesExcluidas", contrapartes));
    // Sin "Tomar en cuenta notas" el listado se acota a ingresos y pagos.
    if (!considerarNotas)
      datos.AddRange(SeleccionListaWeb.Parametros("TiposComprobante", "TiposComprobanteExcluidos",
        SeleccionLista.Incluir(new[] { "I", "P" })));

    return "/Cfdis?" + string.Join("&", datos);
  }

  /// <summary>La determinación que calculó la cifra, dentro de su mismo reporte.</summary>
  public static string Determinacion(IvaPorMes fila) =>
    $"/Reportes/DeterminacionIva?EmpresaId={fila.EmpresaId}&Anio={fila.Anio}&Mes={fila.Mes}&Pestana=importacion";

  /// <summary>
  /// Invariant culture keeps the date parameter as digits and hyphens whatever the server culture.
  /// </summary>
  private static string F(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
