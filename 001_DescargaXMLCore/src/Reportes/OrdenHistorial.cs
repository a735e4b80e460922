using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using System.Linq.Expressions;

namespace DescargaXML.Core.Reportes;

/// <summary>
/// Ordenamiento por columna para la vista Historial — SERVIDOR, sobre el historial COMPLETO.
///
///  - SIN ORDEN o clave que no se resuelve en SQL → orden canónico (<see cref="Inicial"/>):
///    FECHA DE FLUJO (pagos y nóminas → <c>FechaPago</c> si existe, si no emisión)
///    descendente, <c>c.Id</c> desc.
///  - Con clave asignada, los vacíos van siempre al final y <c>c.Id</c> desc es siempre
///    el último criterio, independiente de la dirección elegida.
///
/// Dos mecanismos:
///  1) <see cref="Aplicar"/> agrega el OrderBy a la consulta EF Core — sirve para las
///     columnas de BD (fechas, RFC, estado, montos, estatus, TC, intentos).
///  2) <see cref="OrdenarEnMemoria"/> para las calculadas a partir del XML: se aplica
///     sobre el conjunto ya materializado.
///
/// <see cref="Todas"/> (SQL + memoria) es la lista de claves válidas.
/// </summary>
public static partial class OrdenHistorial
{
    /// <summary>Claves que se ordenan en SQL (<see cref="Aplicar"/>).</summary>
    private static readonly HashSet<string> ClavesSql = new()
    {
        "uuid", "empresa", "tipo", "emisor", "receptor", "fecha", "forma",
        "uso", "metodo", "moneda", "tc", "subtotal", "trasladados",
        "retenidos", "total", "estatus", "estado", "intentos", "error",
    };

    /// <summary>Columnas calculadas que SOLO existen a partir del XML: se ordenan en
    /// memoria (<see cref="OrdenarEnMemoria"/>).</summary>
    private static readonly HashSet<string> ClavesMemoria = new()
    {
        "sentido", "poliza", "subtotalMxn", "trasladadosMxn", "retenidosMxn",
        "ivaTrasladadoMxn", "iepsTrasladadoMxn", "isrRetenidoMxn", "ivaRetenidoMxn",
        "tipoRetencion", "tipoIeps", "iepsEstimadoMxn", "totalMxn",
        "fechaCancelacion", "sustituidoPor", "motivoCancelacion",
        "observaciones",
    };

    /// <summary>FECHA DE FLUJO: en pagos y nóminas con <c>FechaPago</c>, la del pago;
    /// el resto, la de emisión.</summary>
    private static readonly Expression<Func<CfdiDescargado, DateTime?>> FechaFlujoSql =
        c => (c.TipoComprobante == "P" || c.TipoComprobante == "N") && c.FechaPago != null
            ? c.FechaPago
            : (DateTime?)c.Fecha;

    /// <summary>True si la clave la resuelve cualquiera de los dos mecanismos.</summary>
    public static bool Existe(string clave) =>
        clave is not null && (ClavesSql.Contains(clave) || ClavesMemoria.Contains(clave));

    /// <summary>True si la clave se ordena en memoria (las columnas calculadas desde el XML).</summary>
    public static bool EsEnMemoria(string clave) => clave is not null && ClavesMemoria.Contains(clave);

    /// <summary>Todas las columnas de la lista blanca (SQL + memoria), sin distinguir.</summary>
    public static IEnumerable<string> Todas => ClavesSql.Concat(ClavesMemoria);

    /// <summary>Orden por defecto de la vista Historial: FECHA DE FLUJO (pagos y nóminas →
    /// <c>FechaPago</c>, el resto emisión) descendente + Id desc.</summary>
    public static IQueryable<CfdiDescargado> Inicial(IQueryable<CfdiDescargado> q) =>
        q.OrderByDescending(FechaFlujoSql).ThenByDescending(c => c.Id);

    /// <summary>Aplica el ordenamiento solicitado si su clave se resuelve en SQL; si no,
    /// el orden por defecto (<see cref="Inicial"/>).</summary>
    public static IQueryable<CfdiDescargado> Aplicar(IQueryable<CfdiDescargado> q,
        OrdenElegido? orden)
    {
        // A null key or one ordered in memory also gets the default order here; memory keys are
        // reordered later by OrdenarEnMemoria.
        if (orden is null || !ClavesSql.Contains(orden.Clave))
        {
            return Inicial(q);
        }

        // The labels are worked out once here, so the query only captures five strings instead of
        // calling EtiquetaEstado on each row.
        string etiquetaConocido = TablasPdfReportes.EtiquetaEstado(EstadoCfdi.Conocido);
        string etiquetaDescargado = TablasPdfReportes.EtiquetaEstado(EstadoCfdi.Descargado);
        string etiquetaCargado = TablasPdfReportes.EtiquetaEstado(EstadoCfdi.CargadoDalriren);
        string etiquetaErrorDescarga = TablasPdfReportes.EtiquetaEstado(EstadoCfdi.ErrorDescarga);
        string etiquetaErrorCarga = TablasPdfReportes.EtiquetaEstado(EstadoCfdi.ErrorCargaDalriren);

        // Any state other than the first four takes the error-loading label.
        return orden.Clave switch
        {
            "uuid"      => Por(q, c => c.Uuid,         orden.Desc),
            // RFC de la empresa que descargó el CFDI.
            "empresa"   => Por(q, c => c.Empresa.Rfc,  orden.Desc),
            "tipo"      => Por(q, c => c.TipoComprobante, orden.Desc),
            "emisor"    => Por(q, c => c.RfcEmisor,    orden.Desc),
            "receptor"  => Por(q, c => c.RfcReceptor,  orden.Desc),
            // FECHA DE FLUJO: en pagos y nóminas con FechaPago, la del pago; el resto,
            // la de emisión (expresión reutilizable).
            "fecha"     => Por(q, FechaFlujoSql,         orden.Desc),
            "forma"     => Por(q, c => c.FormaPago,    orden.Desc),
            "uso"       => Por(q, c => c.UsoCfdi,      orden.Desc),
            "metodo"    => Por(q, c => c.MetodoPago,   orden.Desc),
            // En pagos, la moneda del complemento; si no la trae pero hay totales de
            // pago, vacía; si no, la del comprobante.
            "moneda"    => Por(q, c => c.TipoComprobante == "P"
                              ? c.PagoMoneda
                                ?? (c.PagoSubtotal != null
                                    || c.PagoTrasladados != null
                                    || c.PagoRetenidos != null
                                    || c.PagoMonto != null
                                    || c.PagoSubtotalMxn != null
                                    || c.PagoTrasladadosMxn != null
                                    || c.PagoRetenidosMxn != null
                                    || c.PagoMontoMxn != null
                                    ? "" : c.Moneda)
                              : c.Moneda,
                          orden.Desc),
            // En pagos, los importes del complemento; el resto, los del comprobante.
            "tc"        => Por(q, c => (double?)(c.TipoComprobante == "P"
                                  ? c.PagoTipoCambio
                                  : c.TipoCambio),
                              orden.Desc),
            "subtotal"  => Por(q, c => (double?)(c.TipoComprobante == "P"
                                  ? c.PagoSubtotal
                                  : (decimal?)c.Subtotal),
                              orden.Desc),
            "trasladados"=> Por(q, c => (double?)(c.TipoComprobante == "P"
                                  ? c.PagoTrasladados
                                  : c.ImpuestosTrasladados),
                              orden.Desc),
            "retenidos" => Por(q, c => (double?)(c.TipoComprobante == "P"
                                  ? c.PagoRetenidos
                                  : c.ImpuestosRetenidos),
                              orden.Desc),
            "total"     => Por(q, c => (double?)(c.TipoComprobante == "P"
                                  ? c.PagoMonto
                                  : (decimal?)c.Total),
                              orden.Desc),
            // Estatus: clave calculada (bool EsCancelado → "Cancelado"/"Vigente").
            "estatus"   => Por(q, c => c.EsCancelado ? "Cancelado" : "Vigente", orden.Desc),
            // Estado: la etiqueta legible, la misma de los reportes PDF.
            "estado"    => Por(q, c => c.Estado == EstadoCfdi.Conocido
                                        ? etiquetaConocido
                                        : c.Estado == EstadoCfdi.Descargado
                                            ? etiquetaDescargado
                                            : c.Estado == EstadoCfdi.CargadoDalriren
                                                ? etiquetaCargado
                                                : c.Estado == EstadoCfdi.ErrorDescarga
                                                    ? etiquetaErrorDescarga
                                                    : etiquetaErrorCarga,
                              orden.Desc),
            "intentos"  => Por<int?>(q, c => c.Intentos,       orden.Desc),
            // Texto libre: NULL y '' al final.
            "error"     => Por(q, c => c.UltimoError,  orden.Desc),
            _           => Inicial(q),
        };
    }

    private static IQueryable<CfdiDescargado> Por<T>(IQueryable<CfdiDescargado> q,
        Expression<Func<CfdiDescargado, T>> valor, bool desc)
    {
        // Empty means the value equals null. A constant null of a non-nullable value type throws,
        // so T must be a reference or nullable type, which is why "intentos" passes int?
        // explicitly.
        Expression vacio = Expression.Equal(valor.Body, Expression.Constant(null, typeof(T)));
        // For text, '' also counts as empty, so "error" rows with NULL or '' both go last.
        if (typeof(T) == typeof(string)) // p.ej. UltimoError NULL y '' son vacíos
        {
            vacio = Expression.OrElse(vacio,
                Expression.Equal(valor.Body, Expression.Constant("", typeof(string))));
        }
        // The new lambda reuses the parameters of valor because its body still refers to them; a
        // fresh parameter would leave the body unbound.
        Expression<Func<CfdiDescargado, int>> vacioPrim = Expression.Lambda<Func<CfdiDescargado, int>>(
            Expression.Condition(vacio, Expression.Constant(1), Expression.Constant(0)),
            valor.Parameters);

        // Empties get 1 and the rest 0, and this key is always ascending, so empties go last
        // whatever the direction.
        IOrderedQueryable<CfdiDescargado> ordenada = q.OrderBy(vacioPrim);
        ordenada = desc ? ordenada.ThenByDescending(valor) : ordenada.ThenBy(valor);
        // The Id is always descending and last, so ties come out in a fixed order.
        return ordenada.ThenByDescending(c => c.Id);
    }

    /// <summary>
    /// Reordena en memoria el conjunto materializado según la clave elegida, con la
    /// dirección del elegido, manteniendo los vacíos siempre al final + Id desc de desempate.
    /// </summary>
    public static List<CfdiDescargado> OrdenarEnMemoria(
        IEnumerable<CfdiDescargado> cfdis,
        OrdenElegido orden,
        Func<CfdiDescargado, string?>? poliza = null,
        IReadOnlyDictionary<int, InfoSustitucion>? sustituciones = null,
        IReadOnlyDictionary<int, DesgloseImpuestos>? desgloses = null)
    {
        // Each value is worked out once per row and kept with it, not on every comparison. With no
        // poliza delegate the value is an empty string, and missing substitution or breakdown
        // entries are null.
        bool desc = orden.Desc;
        List<(CfdiDescargado c, IComparable? v)> pares = cfdis
            .Select(c => (
                c,
                v: Valor(orden.Clave, c,
                    poliza?.Invoke(c) ?? "",
                    sustituciones?.GetValueOrDefault(c.Id),
                    desgloses?.GetValueOrDefault(c.Id))))
            .ToList();

        // Nulls are already split off by the first key, so the comparer only has to apply the
        // direction.
        ComparadorValores comparador = new(desc);

        // The flag only reverses the middle key; empties stay last and the Id stays descending.
        return pares
            .OrderBy(x => x.v is null ? 1 : 0) // vacíos siempre al final
            .ThenBy(x => x.v, comparador)     // dirección con el flag del elegido
            .ThenByDescending(x => x.c.Id)    // Id desc fijo, independiente de desc
            .Select(x => x.c)
            .ToList();
    }

    /// <summary>
    /// The value a memory key sorts by, the same one the Historial column shows: amounts in pesos
    /// from <see cref="ImportesHistorial.Importes"/>, taxes from the breakdown (computed when none
    /// is given). Any other key gives null.
    /// </summary>
    private static IComparable? Valor(string clave, CfdiDescargado c, string poliza,
        InfoSustitucion? sustitucion, DesgloseImpuestos? desglose)
    {
        DesgloseImpuestos Desglose() => desglose ?? DesgloseImpuestosHistorial.Calcular(c, c.Impuestos, c.Conceptos);
        return clave switch
        {
            "sentido" => Texto(SentidoCfdi.Sentido(c)),
            "poliza" => Texto(poliza),
            "subtotalMxn" => ImportesHistorial.Importes(c).SubtotalMxn,
            "trasladadosMxn" => ImportesHistorial.Importes(c).TrasladadosMxn,
            "retenidosMxn" => ImportesHistorial.Importes(c).RetenidosMxn,
            "totalMxn" => ImportesHistorial.Importes(c).TotalMxn,
            "ivaTrasladadoMxn" => Desglose().IvaTrasladadoMxn,
            "iepsTrasladadoMxn" => Desglose().IepsTrasladadoMxn,
            "isrRetenidoMxn" => Desglose().IsrRetenidoMxn,
            "ivaRetenidoMxn" => Desglose().IvaRetenidoMxn,
            "tipoRetencion" => Texto(Desglose().TipoRetencion),
            "tipoIeps" => Texto(Desglose().TipoIeps),
            "iepsEstimadoMxn" => Desglose().IepsEstimadoMxn,
            "fechaCancelacion" => FechaCancelacion(c),
            "sustituidoPor" => Texto(TextoCancelacion.SustituidoPor(sustitucion)),
            "motivoCancelacion" => Texto(TextoCancelacion.Motivo(c, sustitucion) ?? ""),
            "observaciones" => Texto(c.Estado == EstadoCfdi.Conocido ? "Pendiente de descarga" : ""),
            _ => null,
        };
    }

    /// <summary>
    /// An empty string becomes null so it sorts with the empties.
    /// </summary>
    private static string? Texto(string valor) => valor.Length == 0 ? null : valor;
    /// <summary>
    /// Only cancelled records have a date. The SAT cancellation date comes first; if it is missing,
    /// the UTC detection time is shifted to Mexico time and then cut to the day. Either way the
    /// time is dropped, so same-day cancellations tie and are ordered by Id.
    /// </summary>
    private static DateTime? FechaCancelacion(CfdiDescargado c) => c.EsCancelado
        ? (c.FechaCancelacionSat?.Date ?? (c.FechaDeteccionCancelacionUtc != null
            ? HoraMexico.DesdeUtc(c.FechaDeteccionCancelacionUtc.Value).Date
            : (DateTime?)null))
        : null;

    private sealed class ComparadorValores : IComparer<IComparable>
    {
        private readonly bool _desc;
        public ComparadorValores(bool desc) => _desc = desc;
        public int Compare(IComparable? x, IComparable? y)
        {
            // Returning 0 for null is enough because a null never meets a non-null here; the
            // earlier key has already separated them.
            if (x is null || y is null)
            {
                return 0;
            }
            // Text is compared ordinally without case, so "abc" and "ABC" tie and fall to the Id.
            int salida = x is string xs && y is string ys
                ? string.Compare(xs, ys, StringComparison.OrdinalIgnoreCase)
                : x.CompareTo(y);
            return _desc ? -salida : salida;
        }
    }
}
