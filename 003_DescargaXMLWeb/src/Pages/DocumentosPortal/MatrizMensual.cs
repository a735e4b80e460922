using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Web.Pages.DocumentosPortal;

/// <summary>
/// Arma la línea de tiempo de los 12 meses: cada mes es una celda con su color y
/// estatus. El documento más reciente del mes gana.
/// </summary>
public static class MatrizMensual
{
    public static string Clase(TonoCelda t) =>
        t switch
        {
            TonoCelda.Ok => "dx-estado-ok",
            TonoCelda.Error => "dx-estado-error",
            TonoCelda.Alerta => "dx-estado-alerta",
            TonoCelda.Proceso => "dx-estado-proceso",
            _ => "dx-estado-neutro"
        };

    /// <summary>
    /// Arma los 12 meses de la línea de tiempo. <paramref name="documentos"/> lleva
    /// cada documento con su clave de mes (aaaamm); <paramref name="vivo"/> es lo que
    /// se muestra en el mes en curso cuando todavía no tiene documento.
    /// </summary>
    public static IReadOnlyList<CeldaMes> Armar(
        int anio,
        DateOnly hoyMexico,
        IEnumerable<(int Mes, DocumentoCelda Doc)> documentos,
        EstadoVivo vivo)
    {
        // Month keys are yyyymm, so Mes / 100 is the year and Mes % 100 the month (202503 → 2025,
        // month 3). Keys from other years are dropped. Each list is sorted newest first so docs[0]
        // is the document the cell shows.
        var porMes = documentos
            .Where(d => d.Mes / 100 == anio)
            .GroupBy(d => d.Mes % 100)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<DocumentoCelda>)
                    g.Select(x => x.Doc).OrderByDescending(x => x.DescargadaUtc).ToList());

        // Same yyyymm form so months compare as plain integers across years, e.g. 202412 < 202501.
        var clave = hoyMexico.Year * 100 + hoyMexico.Month;
        var celdas = new List<CeldaMes>(12);
        for (var m = 1; m <= 12; m++)
        {
            var claveMes = anio * 100 + m;

            // A month with a document always shows it, even the current month; the live state
            // fills only the current month when it has none. Lists here are never empty, since
            // each group has at least one element.
            if (porMes.TryGetValue(m, out var docs))
                celdas.Add(new CeldaMes(m, TipoCelda.Documento, docs[0].Texto, docs[0].Tono,
                    docs, docs[0].Ayuda));
            else if (claveMes == clave)
                celdas.Add(new CeldaMes(m, TipoCelda.Vivo, vivo.Texto, vivo.Tono, [], vivo.Ayuda));
            else if (claveMes < clave)
                celdas.Add(new CeldaMes(m, TipoCelda.SinDocumento, "—", TonoCelda.Neutro, [], null));
            else
                celdas.Add(new CeldaMes(m, TipoCelda.Futura, "", TonoCelda.Neutro, [], null));
        }
        return celdas;
    }

    /// <summary>
    /// Returns null when there is no message, so the cell gets no help text and ConMarca adds no
    /// error part. A null paso prints as empty.
    /// </summary>
    private static string? Error(int? paso, string? mensaje)
        => string.IsNullOrEmpty(mensaje) ? null : $"Último error (paso {paso}): {mensaje}";

    /// <summary>
    /// La opinión del mes en curso: gris en cola, azul mientras trabaja, ámbar
    /// mientras se reintenta y rojo cuando ya no hay más intentos.
    /// </summary>
    public static EstadoVivo VivoOpinion(EstadoOpinionEmpresa e)
    {
        var vivo = VivoOpinionBase(e);
        // Marca MÁS el estado del mes, no lo reemplaza: si el intento se pidió vía IA
        // se sigue mostrando el detalle de error junto a la marca "Vía IA".
        if (e.Estado is
            EstadoMesOpinion.EnCola or EstadoMesOpinion.EnProceso
                or EstadoMesOpinion.FallidaReintentaManana or EstadoMesOpinion.FallidaSinIntentos)
            return ConMarca(vivo, e.ViaClaudeActual, e.PedidoPorActual);
        return vivo;
    }

    /// <summary>
    /// La constancia del mes en curso: gris en cola, azul mientras trabaja, ámbar
    /// mientras se reintenta y rojo cuando ya no hay más intentos.
    /// </summary>
    public static EstadoVivo VivoConstancia(EstadoConstanciaEmpresa e)
    {
        var vivo = VivoConstanciaBase(e);
        // Marca MÁS el estado del mes, no lo reemplaza (ver VivoOpinion).
        if (e.Estado is
            EstadoMes.EnCola or EstadoMes.EnProceso
                or EstadoMes.FallidaReintentaManana or EstadoMes.FallidaSinIntentos)
            return ConMarca(vivo, e.ViaClaudeActual, e.PedidoPorActual);
        return vivo;
    }

    /// <summary>
    /// Le antepone "Vía IA (pidió ...)" a la ayuda del estado cuando ése es el
    /// intento que aparece en el mes (ver <c>ViaClaudeActual</c>): así una bajada
    /// pedida en nombre de otra persona no se confunde con una automática.
    /// Preserva el detalle de error si lo hubiera.
    /// </summary>
    private static EstadoVivo ConMarca(EstadoVivo vivo, bool viaClaude, string? pedidoPor)
    {
        // Only attempts made via Claude get the mark; any other attempt keeps its help text
        // unchanged.
        if (!viaClaude) return vivo;
        var marca = string.IsNullOrWhiteSpace(pedidoPor) ? "Vía IA" : $"Vía IA (pidió {pedidoPor})";
        // A null help text is filtered out, so with no error detail the result is only the mark,
        // with no trailing separator.
        return vivo with { Ayuda = string.Join(" · ", new[] { marca, vivo.Ayuda }.Where(x => x is not null)) };
    }

    /// <summary>
    /// Any state not listed here, including new enum values, falls through to the pending text.
    /// </summary>
    private static EstadoVivo VivoOpinionBase(EstadoOpinionEmpresa e) => e.Estado switch
    {
        EstadoMesOpinion.EnCola =>
            new EstadoVivo("En cola", TonoCelda.Neutro),
        EstadoMesOpinion.EnProceso =>
            new EstadoVivo("En proceso", TonoCelda.Proceso),
        EstadoMesOpinion.FallidaReintentaManana =>
            new EstadoVivo("Falló: se reintenta mañana", TonoCelda.Alerta,
                Error(e.UltimoPasoFallido, e.UltimoMensaje)),
        EstadoMesOpinion.FallidaSinIntentos =>
            new EstadoVivo("Falló: sin más intentos", TonoCelda.Error,
                Error(e.UltimoPasoFallido, e.UltimoMensaje)),
        EstadoMesOpinion.NoEvaluada =>
            new EstadoVivo("No se evalúa", TonoCelda.Neutro),
        _ =>
            new EstadoVivo("Pendiente: se baja el día 27", TonoCelda.Neutro)
    };

    private static EstadoVivo VivoConstanciaBase(EstadoConstanciaEmpresa e) => e.Estado switch
    {
        EstadoMes.EnCola =>
            new EstadoVivo("En cola", TonoCelda.Neutro),
        EstadoMes.EnProceso =>
            new EstadoVivo("En proceso", TonoCelda.Proceso),
        EstadoMes.FallidaReintentaManana =>
            new EstadoVivo($"Falló: se reintenta mañana ({e.FallosAutomaticosMes} de 5)", TonoCelda.Alerta,
                Error(e.UltimoPasoFallido, e.UltimoMensaje)),
        EstadoMes.FallidaSinIntentos =>
            new EstadoVivo("Falló: sin más intentos", TonoCelda.Error,
                Error(e.UltimoPasoFallido, e.UltimoMensaje)),
        _ =>
            new EstadoVivo("Pendiente: se baja el día 1", TonoCelda.Neutro)
    };

    /// <summary>
    /// Las 12 celdas del año desde el estado de opinión de una empresa: el historial
    /// guardado por mes y, en el mes en curso sin documento, el estado vivo.
    /// </summary>
    public static IReadOnlyList<CeldaMes> DeOpinion(EstadoOpinionEmpresa e, int anio, DateOnly hoyMexico,
        TipoDocumentoPortalSat tipo = TipoDocumentoPortalSat.Opinion)
    {
        // Only a sense of Otra keeps the raw ValorSat; Positiva and Negativa carry null there.
        var celdas = Armar(anio, hoyMexico,
            e.Historial.SelectMany(m => m.Opiniones.Select(o => (m.Mes,
                new DocumentoCelda(o.Id,
                    o.Sentido switch { SentidoOpinion.Positiva => "Positiva", SentidoOpinion.Negativa => "Negativa", _ => "Otra" },
                    o.Sentido switch { SentidoOpinion.Positiva => TonoCelda.Ok, SentidoOpinion.Negativa => TonoCelda.Error, _ => TonoCelda.Alerta },
                    o.DescargadaUtc, o.Folio, o.Origen,
                    o.Sentido == SentidoOpinion.Otra ? o.ValorSat : null,
                    o.PedidoPor)))),
            VivoOpinion(e));
        // The log link is added only while the current state is a failure.
        return ConDiagnostico(celdas, e.EmpresaId, tipo, anio,
            e.Estado is EstadoMesOpinion.FallidaReintentaManana or EstadoMesOpinion.FallidaSinIntentos);
    }

    /// <summary>
    /// Convierte en "No se evalúa" las celdas de los meses que tienen una nota de
    /// no evaluación. Las celdas con documento y las futuras se quedan como están.
    /// <paramref name="notaDelMes"/> devuelve el motivo capturado para ese mes
    /// (o null si no hay nota registrada).
    /// </summary>
    public static IReadOnlyList<CeldaMes> NoEvaluadas(
        IReadOnlyList<CeldaMes> celdas, Func<int, string?> notaDelMes)
        => celdas.Select(c =>
        {
            // Document and future cells are never replaced; live and empty past cells become "No
            // se evalúa" only when the month has a note.
            if (c.Tipo is TipoCelda.Documento or TipoCelda.Futura) return c;
            var nota = notaDelMes(c.Mes);
            return nota is null ? c : new CeldaMes(c.Mes, TipoCelda.NoEvaluada, "No se evalúa", TonoCelda.Neutro, [], nota);
        }).ToList();

    public static IReadOnlyList<CeldaMes> DeConstancia(EstadoConstanciaEmpresa e, int anio, DateOnly hoyMexico)
    {
        // A constancia's month comes from its download time via HoraMexico.ClaveMes, so it lands
        // in the month it was downloaded.
        var celdas = Armar(anio, hoyMexico,
            e.Historial.Select(c => (HoraMexico.ClaveMes(c.DescargadaUtc),
                new DocumentoCelda(c.Id, "Lista", TonoCelda.Ok, c.DescargadaUtc, null,
                    Origen: c.Origen, PedidoPor: c.PedidoPor))),
            VivoConstancia(e));
        return ConDiagnostico(celdas, e.EmpresaId, TipoDocumentoPortalSat.Constancia, anio,
            e.Estado is EstadoMes.FallidaReintentaManana or EstadoMes.FallidaSinIntentos);
    }

    /// <summary>
    /// Only the live cell gets the link, dated the 1st of its month at 12:00 UTC; every other cell
    /// is returned as is.
    /// </summary>
    private static IReadOnlyList<CeldaMes> ConDiagnostico(
        IReadOnlyList<CeldaMes> celdas, int empresaId, TipoDocumentoPortalSat tipo, int anio, bool fallo)
        => fallo
            ? celdas.Select(c => c.Tipo != TipoCelda.Vivo ? c
                : c with { UrlDiagnostico = BitacoraPortal.BitacoraPortalEnlaces.DelMes(empresaId, tipo, new DateTime(anio, c.Mes, 1, 12, 0, 0, DateTimeKind.Utc)) }).ToList()
            : celdas;
}
