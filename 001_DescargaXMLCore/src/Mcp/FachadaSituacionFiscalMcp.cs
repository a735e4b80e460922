using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Validaciones;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Reúne en una sola lectura todo lo que una empresa tiene guardado del
/// contribuyente: su constancia de situación fiscal, las opiniones del
/// SAT e IMSS, la tabla de declaraciones mes por mes, si sus proveedores
/// aparecen como EFOS, las validaciones de sus CFDI, los pendientes, y —
/// si el rango lo permite— el estado de su contabilidad respecto de sus
/// CFDI.
/// </summary>
/// <remarks>
/// <para>
/// Es la respuesta a "situación fiscal de la empresa X": contesta con
/// lo que encuentra — sin inventar nada — y, si falta un documento, con
/// un aviso para pedirlo.
/// </para>
/// <para>
/// Solo lee lo que ya está guardado en el sistema: no descarga nada, no
/// marca pendientes y no inicia conexiones hacia el SAT.
/// </para>
/// <para>
/// Cada bloque es independiente del resto: si uno de ellos (por
/// ejemplo, el cruce contable) no puede calcularse para una empresa
/// concreta, los demás se entregan igual y ese bloque indica por qué
/// falta.
/// </para>
/// </remarks>
public sealed class FachadaSituacionFiscalMcp
{
    /// <summary>
    /// El cruce contable solo se entrega para un rango de como máximo
    /// este número de meses: las pólizas del ejercicio completo pueden
    /// ser miles de líneas, y este reporte no las pagina. Para un
    /// rango más largo el campo <c>cruce_contable</c> vuelve en nulo y
    /// el motivo lo indica.
    /// </summary>
    public const int MaximoMesesCruce = 12;

    private readonly AppDbContext db;
    private readonly FachadaDocumentosMcp documentos;
    private readonly ServicioDeclaraciones declaraciones;
    private readonly FachadaEfosMcp efos;
    private readonly FachadaValidacionesMcp validaciones;
    private readonly FachadaPendientesMcp pendientes;
    private readonly FachadaCruceContableMcp cruce;
    private readonly TimeProvider reloj;

    /// <summary>
    /// Construye la fachada con los lectores que la componen.
    /// </summary>
    public FachadaSituacionFiscalMcp(
        AppDbContext db,
        FachadaDocumentosMcp documentos,
        ServicioDeclaraciones declaraciones,
        FachadaEfosMcp efos,
        FachadaValidacionesMcp validaciones,
        FachadaPendientesMcp pendientes,
        FachadaCruceContableMcp cruce,
        TimeProvider reloj)
    {
        this.db = db;
        this.documentos = documentos;
        this.declaraciones = declaraciones;
        this.efos = efos;
        this.validaciones = validaciones;
        this.pendientes = pendientes;
        this.cruce = cruce;
        this.reloj = reloj;
    }

    /// <summary>
    /// Arma la situación fiscal de la empresa en una pasada, leyendo un
    /// bloque tras otro.
    /// </summary>
    /// <param name="usuarioId">Quién pregunta; se usa para verificar que
    /// la empresa le pertenece.</param>
    /// <param name="empresaId">La empresa de la que se muestra la
    /// situación.</param>
    /// <param name="rango">Desde cuándo y hasta cuándo.</param>
    /// <param name="ct">Cancelación.</param>
    /// <param name="limitePendientes">Cuántos pendientes adelantar en
    /// el bloque de pendientes.</param>
    /// <returns>La situación, o <c>null</c> si la empresa no existe o no
    /// le pertenece al usuario.</returns>
    public async Task<SituacionFiscalMcp?> ConsultarAsync(
        int? usuarioId, int empresaId, RangoMeses rango, CancellationToken ct, int limitePendientes = 50)
    {
        // The ownership check runs before any read. A company the user cannot access and one that
        // does not exist both return null, so the caller cannot tell them apart.
        if (!await new AccesoEmpresas(this.db, usuarioId).PuedeAsync(empresaId, ct))
        {
            return null;
        }

        var empresa = await this.db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId)
            .Select(e => new { e.Id, e.Rfc })
            .FirstOrDefaultAsync(ct);
        // Null is also returned if the row is absent even though the access check passed.
        if (empresa is null)
        {
            return null;
        }

        // La fecha va en horario de México (el del portal del SAT), no en
        // la hora del servidor.
        DateTimeOffset ahora = this.reloj.GetUtcNow();
        DateOnly hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(ahora.UtcDateTime));
        List<string> avisos = [];

        // --- Constancia más reciente de la empresa ---------------------
        BusquedaDocumentoMcp<ConstanciaMcp> constancia = await this.documentos.ConstanciaAsync(
            usuarioId, empresaId, anio: null, mes: null, ct);
        DocumentoGuardadoMcp<ConstanciaMcp>? guardada = constancia.Documento;
        ConstanciaSituacionMcp? constanciaBloque = guardada is null
            ? null
            : new ConstanciaSituacionMcp(guardada.Id, guardada.DescargadaUtc, guardada.Datos);

        // --- Opiniones del SAT e IMSS ------------------------------------
        BusquedaDocumentoMcp<OpinionMcp> opinionSat = await this.documentos.OpinionAsync(
            usuarioId, empresaId, InstitucionOpinion.Sat, anio: null, mes: null, ct);
        BusquedaDocumentoMcp<OpinionMcp> opinionImss = await this.documentos.OpinionAsync(
            usuarioId, empresaId, InstitucionOpinion.Imss, anio: null, mes: null, ct);
        List<OpinionSituacionMcp> opiniones =
        [
            Opinion("SAT", opinionSat, hoy),
            Opinion("IMSS", opinionImss, hoy),
        ];

        // --- Declaraciones mes a mes, cada año del rango ----------------
        var declaraciones = new List<DeclaracionPeriodoMcp>();
        var faltantes = new List<DeclaracionPeriodoMcp>();
        bool recortado = false;
        bool constanciaAusenteEnRango = false;
        // Reads each calendar year touched by the range, one at a time. For example, 2023 to 2024
        // gives a count of 2024 − 2023 + 1 = 2 years.
        foreach (int anio in Enumerable.Range(rango.AnioDesde, rango.AnioHasta - rango.AnioDesde + 1))
        {
            DeclaracionesMcp? tabla = await this.documentos.DeclaracionesAsync(
                usuarioId, empresaId, FamiliaDeclaracion.Mensual, anio, null, ct);
            if (tabla is not null)
            {
                // The flag accumulates across years: a truncated table in any single year marks
                // the whole result as truncated.
                recortado |= tabla.Recortado;
                // The stored table covers the whole year, so cells outside the requested months
                // are dropped here.
                foreach (DetalleCelda celda in tabla.Periodos.Where(c => EnRango(rango, c.Ejercicio, c.Periodo)))
                {
                    declaraciones.Add(new DeclaracionPeriodoMcp(
                        Periodo(celda.Ejercicio, celda.Periodo),
                        celda.Resultado.Texto,
                        celda.Resultado.Motivo,
                        celda.Declaraciones.Select(d => d.Resumen).ToList()));
                }
            }

            // Faltantes: este bloque solo distingue lo verificable (un
            // "No presentada" confirmado). Un periodo vigente o un error
            // de consulta no se inventa como obligación incumplida.
            IEnumerable<CeldaDeclaracion> celdas = (await this.declaraciones.TablaAsync(
                [empresaId], FamiliaDeclaracion.Mensual, anio, ct))
                .SelectMany(f => f.Celdas);
            // Missing filings come from a different source than the stored table above, the
            // declaration service's own grid. That grid is filtered to the range the same way.
            foreach (CeldaDeclaracion celda in celdas.Where(c => EnRango(rango, c.Ejercicio, c.Periodo)))
            {
                // Only this state counts as a confirmed missing filing. Every other state is left
                // out of the missing list.
                if (celda.Resultado.Estado is EstadoCelda.FaltaDeclarar)
                {
                    // Missing periods carry no filing summaries, because nothing was filed for
                    // them.
                    faltantes.Add(new DeclaracionPeriodoMcp(
                        Periodo(celda.Ejercicio, celda.Periodo),
                        celda.Resultado.Texto,
                        celda.Resultado.Motivo,
                        Array.Empty<DeclaracionResumen>()));
                }
                else if (celda.Resultado.Estado == EstadoCelda.SinConstancia)
                {
                    // Sin constancia no se sabe qué le corresponde
                    // al contribuyente: no se cuenta como obligación
                    // faltante confirmada, pero se avisa de ello.
                    constanciaAusenteEnRango = true;
                }
            }
        }

        if (constanciaAusenteEnRango)
        {
            avisos.Add("Hay periodos que no se pueden evaluar: falta la constancia de situación fiscal con sus obligaciones.");
        }
        // This notice appears only when both lists are empty. A range with only missing filings or
        // only stored ones gets no notice.
        if (declaraciones.Count == 0 && faltantes.Count == 0)
        {
            avisos.Add("No hay declaraciones mensuales guardadas ni faltantes en el rango.");
        }

        // --- EFOS, validaciones y pendientes -----------------------------
        ListaEfosMcp efos = await this.efos.ProveedoresAsync(usuarioId, empresaId, incluirHistorico: false, ct)
                            ?? new ListaEfosMcp(empresaId, false, null, []);

        // The validation summaries cut at the range's final year with no month cut. Months after
        // the range's end in that year are therefore included.
        ResumenValidacionesMcp validacionesRecibidas = await this.validaciones.ResumenAsync(
            usuarioId, empresaId, ejercicio: rango.AnioHasta, mes: null, LadoCfdi.Recibida, ct);
        ResumenValidacionesMcp validacionesEmitidas = await this.validaciones.ResumenAsync(
            usuarioId, empresaId, ejercicio: rango.AnioHasta, mes: null, LadoCfdi.Emitida, ct);
        PaginaPendientesMcp pendientes = await this.pendientes.ListarAsync(
            usuarioId,
            new PeticionPendientesMcp(
                EmpresaId: empresaId, Alcance: null, Responsable: null,
                Tipos: [], Severidad: null, Desde: null, Hasta: null,
                Vencidos: false, VenceEl: null, Buscar: null, Pospuestos: false, Resueltos: false),
            limite: limitePendientes, cursor: null, ct: ct);

        // --- Cruce contable ----------------------------------------------
        CruceContableMcp? cruceBloque = null;
        string? motivoSinCruce = null;
        // Ranges longer than the limit skip the cross-check and explain why in `motivoSinCruce`.
        // Exactly 12 months is still allowed.
        if (rango.Meses > MaximoMesesCruce)
        {
            motivoSinCruce = $"El cruce contable admite hasta {MaximoMesesCruce} meses; pide el cruce por separado para ese rango.";
        }
        else if (PeticionCruceMcp.Crear(
                     rango.DesdeTexto, rango.HastaTexto, seccion: "resumen",
                     estado: null, cuenta: null, cursor: null, limite: null,
                     hoy.ToDateTime(TimeOnly.MinValue), out PeticionCruceMcp peticion, out _))
        {
            // Today's Mexico date at midnight is passed to `Crear` as the reference day for the
            // request.
            cruceBloque = await this.cruce.ConsultarAsync(usuarioId, empresaId, peticion, ct);
        }

        // A null pending page becomes a total of 0 and an empty list, so the result never carries
        // a null there.
        return new SituacionFiscalMcp(
            EmpresaId: empresaId,
            Rfc: empresa.Rfc,
            Desde: rango.DesdeTexto,
            Hasta: rango.HastaTexto,
            Hoy: hoy,
            Constancia: constanciaBloque,
            Opiniones: opiniones,
            DeclaracionesPresentadas: declaraciones,
            DeclaracionesFaltantes: faltantes,
            DeclaracionesRecortadas: recortado,
            AvisosDeclaraciones: avisos,
            Efos: efos,
            validacionesRecibidas,
            validacionesEmitidas,
            pendientes?.Total ?? 0,
            pendientes?.Pendientes ?? Array.Empty<TarjetaPendiente>(),
            cruceBloque,
            motivoSinCruce);
    }

    /// <summary>Lleva una opinión del cumplimiento guardada a su forma
    /// del bloque de situación: vigente o no, con su fecha y la nota que
    /// debe leerse en lugar del documento.</summary>
    /// <param name="institucion">El nombre de la oficina ("SAT" o
    /// "IMSS") que se usa al armar la nota, porque una búsqueda sin
    /// documento no sabría decir a cuál de las dos se refiere el
    /// aviso.</param>
    /// <param name="busqueda">La búsqueda de la opinión guardada.</param>
    /// <param name="hoy">El día en que corre la consulta, en horario de
    /// México.</param>
    internal static OpinionSituacionMcp Opinion(string institucion, BusquedaDocumentoMcp<OpinionMcp> busqueda, DateOnly hoy)
    {
        DocumentoGuardadoMcp<OpinionMcp>? guardada = busqueda.Documento;
        if (guardada is null)
        {
            // With no stored document, every detail field stays null and only the note tells the
            // reader how to request one.
            return new OpinionSituacionMcp(
                Institucion: institucion,
                Hay: false,
                Fecha: null,
                Sentido: null,
                Folio: null,
                Vigente: null,
                DiasDesde: null,
                Mensaje: $"No hay opinión del {institucion} guardada. Puedes pedirla con la herramienta pedir_documento_portal.");
        }

        // Converts the download time to a Mexico date so it is counted against `hoy` on the same
        // calendar. Mixing a UTC date with a Mexico date could shift the count by one day near
        // midnight.
        var fecha = DateOnly.FromDateTime(HoraMexico.DesdeUtc(guardada.DescargadaUtc));
        int dias = hoy.DayNumber - fecha.DayNumber;
        // An opinion downloaded 35 days before today still counts as current, while one from 36
        // days ago does not. A download date later than today gives a negative count, which also
        // counts as current.
        bool vigente = dias <= FuenteDocumentosVigentes.DiasOpinionVigente;
        string nota = vigente
            ? $"Opinión del {institucion} del {fecha:dd/MM/yyyy}, vigente."
            : $"La última opinión del {institucion} es del {fecha:dd/MM/yyyy} (hace {dias} días) y ya no está vigente. " +
              "Puedes pedir una nueva con la herramienta pedir_documento_portal.";
        return new OpinionSituacionMcp(
            Institucion: institucion,
            Hay: true,
            Fecha: fecha,
            Sentido: guardada.Datos.Sentido.ToString(),
            Folio: guardada.Datos.Folio,
            Vigente: vigente,
            DiasDesde: dias,
            Mensaje: nota);
    }

    private static bool EnRango(RangoMeses r, int anio, int mes)
    {
        // Packs year and month into one number so periods compare in calendar order. For example,
        // March 2024 becomes 202403 and a range from November 2023 to February 2024 spans 202311
        // to 202402. Both ends are inclusive. The ordering only holds while the month stays within
        // 1 to 12.
        int valor = anio * 100 + mes;
        return valor >= r.AnioDesde * 100 + r.MesDesde && valor <= r.AnioHasta * 100 + r.MesHasta;
    }

    /// <summary>
    /// Zero-padded year and month, for example "2024-03". This keeps the text sortable in the same
    /// order as the periods.
    /// </summary>
    private static string Periodo(int anio, int mes) => $"{anio:D4}-{mes:D2}";
}
