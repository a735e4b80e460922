/*
 * Builds the state of one list filter box: its options, the current selection, and a one-line
 * summary of what is checked. The static factories fill the options from the SAT catalogs and set
 * the form field names and the wording for all, none and plural.
 */
using System.Collections.Generic;
using System.Linq;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages;

/// <summary>Caja de filtro de lista con sus opciones y la selección vigente. El valor SIN representa los CFDI sin ese campo, por ejemplo sin forma de pago.</summary>
public sealed record ListaFiltroModel(string Id, string Etiqueta, string NombreIncluidas,
    string NombreExcluidas, IReadOnlyList<OpcionLista> Opciones, SeleccionLista Seleccion,
    string Todas, string Ninguna, string Plural, string UrlOpciones = null, string CamposFechas = null)
{
    /// <summary>
    /// "SIN" becomes null, so the selection is asked whether it matches CFDI that lack the field.
    /// </summary>
    public bool Marcada(string valor) =>
        Seleccion.Coincide(valor == "SIN" ? null : valor);

    public string Resumen
    {
        get
        {
            if (Opciones.Count > 0)
            {
                // Summarizes by the smaller group. With 10 options and 3 marked, 7 > 3 gives "3
                // seleccionadas". With 8 marked, 2 > 8 is false, so it gives "Todas menos 2". A
                // 5/5 tie also takes the "menos" form.
                var n = Opciones.Count(o => Marcada(o.Valor));
                if (n == Opciones.Count) return Todas;
                if (n == 0) return Ninguna;
                // A single mark shows that option's display text, not its raw value.
                if (n == 1) return Opciones.First(o => Marcada(o.Valor)).Texto;
                return Opciones.Count - n > n ? $"{n} {Plural}" : $"{Todas} menos {Opciones.Count - n}";
            }

            // With no options to count, the summary comes only from the selection mode and its
            // stored values. A single included value is shown as the raw value.
            return Seleccion.Modo switch
            {
                ModoSeleccion.Todas => Todas,
                ModoSeleccion.Ninguna => Ninguna,
                ModoSeleccion.Excluir when Seleccion.Valores.Count > 0 => $"{Todas} menos {Seleccion.Valores.Count}",
                ModoSeleccion.Incluir when Seleccion.Valores.Count == 1 => Seleccion.Valores[0],
                _ => $"{Seleccion.Valores.Count} {Plural}",
            };
        }
    }

    /// <summary>Las opciones se derivan del catálogo estático del SAT, así que la caja muestra la lista completa.</summary>
    public static ListaFiltroModel FormasPago(SeleccionLista s) => new(
        "f-forma", "Forma de pago", "FormasPago", "FormasPagoExcluidas",
        CatalogoSat.FormasPago.Select(x => new OpcionLista(x.Key, x.Key + " " + x.Value, x.Key + " " + x.Value))
            .Append(new OpcionLista("SIN", "Sin forma de pago", "sin forma de pago")).ToList(),
        s, "Todas", "Ninguna", "seleccionadas", null, null);

    public static ListaFiltroModel UsosEmitidas(SeleccionLista s) => Usos(s, "f-uso-emitidas", "Uso del CFDI (emitidas)", "UsosEmitidas", "UsosEmitidasExcluidos");
    public static ListaFiltroModel UsosRecibidas(SeleccionLista s) => Usos(s, "f-uso-recibidas", "Uso del CFDI (recibidas)", "UsosRecibidas", "UsosRecibidasExcluidos");

    /// <summary>
    /// Unlike forms of payment, these boxes have no "SIN" option. Each option uses "key
    /// description" both as its display text and as its search text.
    /// </summary>
    static ListaFiltroModel Usos(SeleccionLista s, string id, string etiqueta, string incluidas, string excluidas) => new(
        id, etiqueta, incluidas, excluidas,
        CatalogoSat.UsosCfdi.Select(x => new OpcionLista(x.Key, x.Key + " " + x.Value, x.Key + " " + x.Value)).ToList(),
        s, "Todos", "Ninguno", "seleccionados", null, null);

    public static ListaFiltroModel Tipos(SeleccionLista s) => new(
        "f-tipo", "Tipo de comprobante", "TiposComprobante", "TiposComprobanteExcluidos",
        CatalogoSat.TiposComprobante.Select(x => new OpcionLista(x.Key, x.Key + " " + x.Value, x.Key + " " + x.Value)).ToList(),
        s, "Todos", "Ninguno", "seleccionados", null, null);
}
