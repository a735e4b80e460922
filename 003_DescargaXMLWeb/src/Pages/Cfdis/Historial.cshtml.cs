/*
 * Defines the column catalog for the CFDI history table and picks the visible columns for a view.
 * The catalog is built with this page key and holds 36 columns, each with a key, a header and CSS
 * classes. It also holds three presets: "fiscal", "carga" (load to the ADD) and "completa". The
 * "completa" preset lists all 36 keys in the same order as the catalog, so a new column must be
 * added to both lists if that preset is to show it. Resolver only builds the key lists for one
 * request and hands them, with the user's preference, to the catalog's own resolution.
 */
using DescargaXML;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Servicios;
using DescargaXML.Dalriren;
using DescargaXML.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Cfdis;

/// <summary>
/// Columnas del historial. Cuáles se ven depende de si la vista es de varias empresas y de
/// si hay pólizas que mostrar.
/// </summary>
public static class ColumnasHistorial
{
    /// <summary>
    /// The catalog is built with this key. Because it is a const, it is already set when the static
    /// Catalogo initializer below runs, even though that field is declared later.
    /// </summary>
    public const string Pagina = "Cfdis";

    /// <summary>
    /// "empresa" goes into exactly one of the first two lists: the first when the view covers
    /// several companies, the second when it covers one. "poliza" goes into the third list only
    /// when there are no policies to show. For example, one company with no policies gives ([],
    /// ["empresa"], ["poliza"]), and several companies with policies give (["empresa"], [], []).
    /// </summary>
    public static ColumnasVisibles Resolver(PreferenciaVista pref, bool variasEmpresas, bool conPoliza) =>
        Catalogo.Resolver(pref,
            variasEmpresas ? ["empresa"] : [],
            variasEmpresas ? [] : ["empresa"],
            conPoliza ? [] : ["poliza"]);

    // Todas las columnas del historial, en su orden.
    public static readonly CatalogoTabla Catalogo = new(
        Pagina,
        [
            new("uuid", "UUID", "dx-c-detalle dx-c-ancho", false),
            new("empresa", "Empresa", "dx-c-principal dx-mono"),
            new("sentido", "Emitida/Recibida", "dx-c-detalle"),
            new("tipo", "Tipo", "dx-c-detalle"),
            new("emisor", "Emisor", "dx-c-titulo dx-c-ancho dx-c-texto"),
            new("receptor", "Receptor", "dx-c-principal dx-c-ancho dx-c-texto"),
            new("fecha", "Fecha", "dx-c-principal"),
            new("forma", "Forma de pago", "dx-c-detalle dx-c-ancho small"),
            new("uso", "Uso del CFDI", "dx-c-detalle dx-c-ancho small"),
            new("metodo", "Método", "dx-c-principal"),
            new("moneda", "Moneda", "dx-c-detalle"),
            new("tc", "T.C.", "dx-c-detalle text-end", true),
            new("subtotal", "Subtotal", "dx-c-detalle text-end", true),
            new("trasladados", "Imp. trasladados", "dx-c-detalle text-end", true),
            new("retenidos", "Imp. retenidos", "dx-c-detalle text-end", true),
            new("total", "Total", "dx-c-detalle text-end", true),
            new("poliza", "Póliza", "dx-c-detalle"),
            new("subtotalMxn", "Subtotal MXN", "dx-c-detalle text-end", true),
            new("trasladadosMxn", "Imp. tras. MXN", "dx-c-detalle text-end", true),
            new("retenidosMxn", "Imp. ret. MXN", "dx-c-detalle text-end", true),
            new("ivaTrasladadoMxn", "IVA trasladado", "dx-c-detalle text-end", true),
            new("iepsTrasladadoMxn", "IEPS trasladado", "dx-c-detalle text-end", true),
            new("iepsEstimadoMxn", "IEPS estimado", "dx-c-detalle text-end", true),
            new("isrRetenidoMxn", "ISR retenido", "dx-c-detalle text-end", true),
            new("ivaRetenidoMxn", "IVA retenido", "dx-c-detalle text-end", true),
            new("tipoRetencion", "Tipo de retención", "dx-c-detalle small"),
            new("tipoIeps", "Tipo de IEPS", "dx-c-detalle dx-c-ancho small"),
            new("totalMxn", "Total MXN", "dx-c-principal dx-c-destacado text-end", true),
            new("estatus", "Estatus", "dx-c-principal"),
            new("fechaCancelacion", "Fecha de cancelación", "dx-c-detalle"),
            new("sustituidoPor", "Sustituido por", "dx-c-detalle dx-c-ancho dx-mono small"),
            new("motivoCancelacion", "Motivo de cancelación", "dx-c-detalle dx-c-texto"),
            new("estado", "Estado", "dx-c-principal"),
            new("observaciones", "Observaciones", "dx-c-principal"),
            new("intentos", "Intentos", "dx-c-detalle"),
            new("error", "Último error", "dx-c-detalle dx-c-ancho dx-c-texto text-danger small"),
        ],
        [
            new("fiscal", "Fiscal",
            [
                "fecha", "sentido", "tipo", "emisor", "receptor", "metodo", "uso",
                "subtotalMxn", "ivaTrasladadoMxn", "iepsTrasladadoMxn", "isrRetenidoMxn",
                "ivaRetenidoMxn", "tipoRetencion", "totalMxn", "estatus",
            ]),
            new("carga", "Carga al ADD",
            [
                "fecha", "tipo", "emisor", "estado", "intentos", "error", "observaciones", "poliza",
            ]),
            new("completa", "Completa",
            [
                "uuid", "empresa", "sentido", "tipo", "emisor", "receptor", "fecha", "forma", "uso", "metodo",
                "moneda", "tc", "subtotal", "trasladados", "retenidos", "total", "poliza", "subtotalMxn",
                "trasladadosMxn", "retenidosMxn", "ivaTrasladadoMxn", "iepsTrasladadoMxn", "iepsEstimadoMxn",
                "isrRetenidoMxn", "ivaRetenidoMxn", "tipoRetencion", "tipoIeps", "totalMxn", "estatus",
                "fechaCancelacion", "sustituidoPor", "motivoCancelacion", "estado", "observaciones",
                "intentos", "error",
            ]),
        ],
        ["empresa"]);
}
