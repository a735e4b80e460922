using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages;

/// <summary>
/// Clave en <c>HttpContext.Items</c> con la que una página indica que los
/// filtros van ocultos.
/// </summary>
public static class FiltrosActuales
{
    public const string Clave = "dx:filtros-ocultos";

    /// <summary>
    /// Only a stored boolean true hides the filters; a missing key, false or a value of any other
    /// type leaves them shown.
    /// </summary>
    public static bool Ocultos(HttpContext contexto) =>
        contexto.Items.TryGetValue(Clave, out var valor)
        && valor is bool ocultos
        && ocultos;
}

/// <summary>
/// Modelo del parcial de filtros avanzados: qué grupos ofrece la página
/// y la selección actual de cada uno.
/// </summary>
public sealed record FiltrosAvanzadosModel(
    FiltrosDisponibles Disponibles,
    string? MetodoPago,
    SeleccionLista FormasPago,
    SeleccionLista TiposComprobante,
    SeleccionLista Contrapartes,
    EstatusCfdiFiltro Estatus,
    ContabilizadoFiltro Contabilizado = ContabilizadoFiltro.Todos,
    UsosPorSentido? UsosCfdi = null)
{
    private string? TextoContraparteField;
    private string? TextoDocumentoField;
    private SentidoFiltro SentidoField;
    private string CamposFechasField = "FechaInicio,FechaFin";

    /// <summary>Los usos del CFDI seleccionados; sin selección equivale a todos.</summary>
    public UsosPorSentido Usos => UsosCfdi ?? UsosPorSentido.Todas;

    public string? TextoContraparte { get => TextoContraparteField; init => TextoContraparteField = value; }

    public string? TextoDocumento { get => TextoDocumentoField; init => TextoDocumentoField = value; }

    public SentidoFiltro Sentido { get => SentidoField; init => SentidoField = value; }

    public string CamposFechas { get => CamposFechasField; init => CamposFechasField = value; }

    /// <summary>
    /// Cuántos de los filtros que ofrece la página difieren de su valor
    /// por defecto.
    /// </summary>
    public int ContarActivos(EstatusCfdiFiltro estatusPorDefecto)
    {
        // The result ranges from 0 to 8, because UsoCfdi can count twice, once per direction.
        var n = 0;
        if (Ofrece(FiltrosDisponibles.MetodoPago) && !string.IsNullOrWhiteSpace(MetodoPago)) n++;
        if (Ofrece(FiltrosDisponibles.FormaPago) && !FormasPago.EsTodas) n++;
        if (Ofrece(FiltrosDisponibles.TipoComprobante) && !TiposComprobante.EsTodas) n++;
        if (Ofrece(FiltrosDisponibles.RfcContraparte) && !Contrapartes.EsTodas) n++;
        // The default status is passed in because it differs by page; a status equal to that
        // page's default does not count as active.
        if (Ofrece(FiltrosDisponibles.Estatus) && Estatus != estatusPorDefecto) n++;
        if (Ofrece(FiltrosDisponibles.Contabilizado) && Contabilizado != ContabilizadoFiltro.Todos) n++;
        // Uno por cada sentido que viene filtrado.
        if (Ofrece(FiltrosDisponibles.UsoCfdi) && !Usos.Emitidas.EsTodas) n++;
        if (Ofrece(FiltrosDisponibles.UsoCfdi) && !Usos.Recibidas.EsTodas) n++;
        return n;
    }

    /// <summary>
    /// The first matching branch wins. When both directions have no CFDI use selected, that message
    /// takes precedence over the type and counterparty messages. The last branch reports a single
    /// empty direction only after those checks have passed.
    /// </summary>
    public string? AvisoNinguna =>
        Ofrece(FiltrosDisponibles.FormaPago) && FormasPago.EsNinguna ? "Ninguna forma de pago seleccionada: no hay resultados."
        : Ofrece(FiltrosDisponibles.UsoCfdi) && Usos.EsNinguna ? AvisoUsos(Usos)
        : Ofrece(FiltrosDisponibles.TipoComprobante) && TiposComprobante.EsNinguna ? "Ningún tipo de comprobante seleccionado: no hay resultados."
        : Ofrece(FiltrosDisponibles.RfcContraparte) && Contrapartes.EsNinguna ? "Ninguna contraparte seleccionada: no hay resultados."
        // Dice qué sentido se quedó sin usos, y no sólo que no hay resultados.
        : Ofrece(FiltrosDisponibles.UsoCfdi) ? AvisoUsos(Usos)
        : null;

    /// <summary>Quién se quedó sin nada: o las dos o sólo una, y la otra sigue ahí.</summary>
    public static string? AvisoUsos(UsosPorSentido u) =>
        u.EsNinguna ? "Ningún uso del CFDI seleccionado: no hay resultados."
        : u.Emitidas.EsNinguna ? "Ningún uso de emitidas seleccionado: no aparecen emitidas."
        : u.Recibidas.EsNinguna ? "Ningún uso de recibidas seleccionado: no aparecen recibidas."
        : null;

    /// <summary>
    /// HasFlag requires every bit of the argument, so passing All would be true only for a page
    /// that offers all six groups.
    /// </summary>
    private bool Ofrece(FiltrosDisponibles filtro) => Disponibles.HasFlag(filtro);
}
