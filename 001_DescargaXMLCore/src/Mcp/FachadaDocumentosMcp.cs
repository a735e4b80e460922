using DescargaXML.Core.Acceso;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Mcp;

// Lectura de constancia, opinion y declaraciones para el laboratorio MCP y, la
// misma, para la nube: jamas las de otra empresa y sin descargar nada de internet.
// Materializa los tipos del dominio en los tipos del contrato MCP, que viven en
// este ensamblado para no forzar a las apps a ver Dominio o Declaraciones.
public sealed class FachadaDocumentosMcp
{
    // Maximo de declaraciones que devuelve de una sola vez: lo que sobra se
    // indica.
    public const int TopeDeclaraciones = 50;

    private readonly AppDbContext _db;
    private readonly ServicioConstancias _constancias;
    private readonly ServicioOpiniones _opiniones;
    private readonly ServicioOpinionesImss _opinionesImss;
    private readonly ServicioDeclaraciones _declaraciones;

    public FachadaDocumentosMcp(
        AppDbContext db, ServicioConstancias constancias, ServicioOpiniones opiniones,
        ServicioOpinionesImss opinionesImss, ServicioDeclaraciones declaraciones)
    {
        this._db = db;
        this._constancias = constancias;
        this._opiniones = opiniones;
        this._opinionesImss = opinionesImss;
        this._declaraciones = declaraciones;
    }

    // Lo mas reciente de la constancia de situacion fiscal: el regimen vigente
    // y las obligaciones que declara, mas el PDF para mandar los bytes si el
    // cliente los pide.
    public async Task<BusquedaDocumentoMcp<ConstanciaMcp>> ConstanciaAsync(
        int? usuarioId, int empresaId, int? anio, int? mes, CancellationToken ct)
    {
        // Not allowed returns EmpresaVisible false, while nothing found returns EmpresaVisible true with
        // no document, so the client can tell them apart.
        if (!await PuedeVerAsync(usuarioId, empresaId, ct))
        {
            return new BusquedaDocumentoMcp<ConstanciaMcp>(EmpresaVisible: false, null);
        }

        var estados = await _constancias.EstadosAsync([empresaId], ct);
        var estado = estados.FirstOrDefault();
        var historial = estado?.Historial ?? [];

        // El historial viene del mas reciente al mas antiguo, asi que entre las
        // que caen en el mismo mes gana la primera.
        var elegida = historial.FirstOrDefault(c => Coincide(PeriodoDe(c.DescargadaUtc), anio, mes));
        if (elegida is null)
        {
            return new BusquedaDocumentoMcp<ConstanciaMcp>(EmpresaVisible: true, null);
        }

        var regimenes = await this._db.RegimenesConstancia
            .AsNoTracking()
            .Where(r => r.ConstanciaFiscalId == elegida.Id)
            .OrderBy(r => r.FechaInicio)
            .ThenBy(r => r.Id)
            .Select(r => new RegimenMcp(r.Clave, r.Descripcion, r.FechaInicio, r.FechaFin))
            .ToListAsync(ct);
        // Filtering by company as well keeps another company's obligations out even if an id were
        // shared.
        var obligaciones = await this._db.ObligacionesFiscales
            .AsNoTracking()
            .Where(o => o.EmpresaId == empresaId && o.ConstanciaFiscalId == elegida.Id)
            .OrderBy(o => o.Id)
            .Select(o => new ObligacionMcp(o.Descripcion, o.FechaInicio, o.Familia))
            .ToListAsync(ct);

        // Safe to index because a match was found, so the history is not empty. Since the history
        // is newest first, this is true only when the chosen certificate is the latest one.
        var esLaMasReciente = historial[0].Id == elegida.Id;
        // A missing PDF still returns the certificate data with a placeholder marked as missing.
        var documento = await this._constancias.ObtenerPdfAsync(elegida.Id, ct) ?? SinArchivo("constancia");
        var (anioPeriodo, mesPeriodo) = PeriodoDe(elegida.DescargadaUtc);

        return new BusquedaDocumentoMcp<ConstanciaMcp>(
            EmpresaVisible: true,
            new DocumentoGuardadoMcp<ConstanciaMcp>(
                elegida.Id,
                elegida.DescargadaUtc,
                anioPeriodo,
                mesPeriodo,
                elegida.TamanoBytes,
                new ConstanciaMcp(regimenes, obligaciones, esLaMasReciente),
                documento));
    }

    // La ultima opinion de la institucion, opcionalmente del mes que se pida.
    public async Task<BusquedaDocumentoMcp<OpinionMcp>> OpinionAsync(
        int? usuarioId, int empresaId, InstitucionOpinion institucion,
        int? anio, int? mes, CancellationToken ct)
    {
        if (!await PuedeVerAsync(usuarioId, empresaId, ct))
        {
            return new BusquedaDocumentoMcp<OpinionMcp>(EmpresaVisible: false, null);
        }

        // Any institution other than IMSS reads from the SAT opinion service.
        var servicio = institucion == InstitucionOpinion.Imss ? (ServicioOpinionesBase)this._opinionesImss : this._opiniones;
        var estados = await servicio.EstadosAsync([empresaId], ct);
        // Mes packs year times 100 plus month: 202403 splits into 2024 and 3 with / 100 and % 100.
        var historial = estados.FirstOrDefault()?.Historial ?? [];

        // El historial viene por mes, del mas reciente al mas antiguo, y cada
        // mes con sus opiniones en el mismo orden; asi que la primera opinion
        // que calce con el mes pedido gana.
        var elegida = historial
            .Where(m => Coincide((m.Mes / 100, m.Mes % 100), anio, mes))
            .SelectMany(m => m.Opiniones.Select(a => (Mes: m.Mes, Opinion: a)))
            .FirstOrDefault();
        // FirstOrDefault on a value tuple gives the default tuple, so a null Opinion here means no
        // month matched.
        if (elegida.Opinion is null)
        {
            return new BusquedaDocumentoMcp<OpinionMcp>(EmpresaVisible: true, null);
        }

        var opinion = elegida.Opinion;
        var documento = await servicio.ObtenerPdfAsync(opinion.Id, ct) ?? SinArchivo("opinion");
        return new BusquedaDocumentoMcp<OpinionMcp>(
            EmpresaVisible: true,
            new DocumentoGuardadoMcp<OpinionMcp>(
                opinion.Id,
                opinion.DescargadaUtc,
                elegida.Mes / 100,
                elegida.Mes % 100,
                opinion.TamanoBytes,
                new OpinionMcp(institucion, opinion.Sentido, opinion.ValorSat, opinion.Folio, opinion.Origen),
                documento));
    }

    // Las declaraciones de la familia: mensual del mes indicado, o de todo el
    // ejercicio si solo se indico el ano; anual del ano.
    // Sin ano indicado vale lo del ultimo periodo con declaraciones.
    public async Task<DeclaracionesMcp?> DeclaracionesAsync(
        int? usuarioId, int empresaId, FamiliaDeclaracion familia,
        int? anio, int? mes, CancellationToken ct)
    {
        if (!await PuedeVerAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        IReadOnlyList<(int Ejercicio, int Periodo)> periodos;
        // With no year, only the single latest period with declarations is read, and any month
        // given is ignored.
        if (anio is null)
        {
            var ultimo = await this._db.DeclaracionesSat
                .AsNoTracking()
                .Where(d => d.EmpresaId == empresaId && d.Familia == familia)
                .OrderByDescending(d => d.Ejercicio)
                .ThenByDescending(d => d.Periodo)
                .Select(d => new { d.Ejercicio, d.Periodo })
                .FirstOrDefaultAsync(ct);
            // A company with no declarations of this family gets an empty result with total 0 and
            // not cut. An unauthorized caller gets null.
            periodos = ultimo is null
                ? Array.Empty<(int, int)>()
                : [(ultimo.Ejercicio, ultimo.Periodo)];
        }
        else if (familia == FamiliaDeclaracion.Anual)
        {
            // Annual declarations are stored under period 0.
            periodos = [(anio.Value, 0)];
        }
        else
        {
            periodos = mes is int periodo
                ? [(anio.Value, periodo)]
                : Enumerable.Range(1, 12).Select(m => (anio.Value, m)).ToList();
        }

        var celdas = new List<DetalleCelda>();
        // The newest period goes first, so the cap keeps the most recent declarations.
        foreach (var (ejercicio, periodo) in periodos.OrderByDescending(p => p.Ejercicio).ThenByDescending(p => p.Periodo))
        {
            var celda = await this._declaraciones.DetalleAsync(empresaId, familia, ejercicio, periodo, ct);
            // Periods without declarations are left out, so they use none of the cap.
            if (celda is not null && celda.Declaraciones.Count > 0)
            {
                celdas.Add(celda);
            }
        }

        // Se acota a TopeDeclaraciones en total, empezando por el periodo mas
        // reciente; si alguna queda fuera se marca como recortada.
        var total = celdas.Sum(c => c.Declaraciones.Count);
        var tope = TopeDeclaraciones;
        var recortada = false;
        var devueltas = new List<DetalleCelda>();
        foreach (var celda in celdas)
        {
            // The cut is flagged only when the cap runs out with cells still left. Example: cells
            // of 30, 25 and 10 give 30 and then 20 of the 25, the loop stops, total is 65 and
            // recortada is true.
            if (tope <= 0)
            {
                recortada = true;
                break;
            }

            // Take keeps the first declarations in the order DetalleAsync returns them.
            var declaraciones = celda.Declaraciones.Take(tope).ToList();
            if (declaraciones.Count < celda.Declaraciones.Count)
            {
                recortada = true;
            }

            devueltas.Add(celda with { Declaraciones = declaraciones });
            tope -= declaraciones.Count;
        }

        return new DeclaracionesMcp(devueltas, total, recortada);
    }

    // La declaracion en PDF, acotada: no se devuelve si la declaracion no es de
    // esa empresa o no hay nadie a quien ensenarsela.
    public async Task<DescargaPdf?> PdfDeclaracionAsync(
        int? usuarioId, int empresaId, int documentoId, CancellationToken ct)
    {
        if (!await PuedeVerAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        var dueña = await this._declaraciones.EmpresaIdDeDocumentoAsync(documentoId, ct);
        // A document that does not exist also fails this check, so the caller cannot tell it apart
        // from another company's document.
        if (dueña != empresaId)
        {
            return null;
        }

        return await this._declaraciones.ObtenerPdfAsync(documentoId, ct);
    }

    // El estado de la ultima peticion que el usuario mando descargar a mano por
    // este documento, para que el cliente no pida de mas y deba volver a la
    // consola.
    public async Task<UltimaPeticionMcp?> UltimaPeticionAsync(
        int? usuarioId, int empresaId, TipoDocumentoPortalSat tipo, CancellationToken ct)
    {
        if (!await PuedeVerAsync(usuarioId, empresaId, ct))
        {
            return null;
        }

        // Only attempts the user asked for count, not the automatic ones. Ties on creation time go
        // to the higher Id.
        var intento = await this._db.IntentosPortalSat
            .AsNoTracking()
            .Where(x => x.EmpresaId == empresaId && x.TipoDocumento == tipo && x.Origen == OrigenLote.Manual)
            .OrderByDescending(x => x.CreadoUtc)
            .ThenByDescending(x => x.Id)
            .Select(x => new
            {
                x.Id,
                x.CreadoUtc,
                x.SolicitadoPorUsuarioId,
                x.Estado,
                x.Mensaje,
                x.TerminadoUtc,
                x.ConstanciaFiscalId,
                x.OpinionCumplimientoId
            })
            .FirstOrDefaultAsync(ct);
        // No attempt and no access both return null.
        if (intento is null)
        {
            return null;
        }

        string? solicitadoPor = null;
        if (intento.SolicitadoPorUsuarioId is int uid)
        {
            // If the user no longer exists, the name stays null while the id is still returned.
            solicitadoPor = await this._db.Usuarios.AsNoTracking().Where(u => u.Id == uid).Select(u => u.NombreUsuario).FirstOrDefaultAsync(ct);
        }

        // Any state not listed here, including failures, reads as "fallida".
        var estado = intento.Estado switch
        {
            EstadoIntentoPortalSat.Pendiente => "en cola",
            EstadoIntentoPortalSat.EnProceso => "en proceso",
            EstadoIntentoPortalSat.Exitoso => "lista",
            _ => "fallida"
        };

        // The linked document is the certificate if there is one, otherwise the opinion.
        return new UltimaPeticionMcp(
            intento.Id,
            intento.CreadoUtc,
            intento.SolicitadoPorUsuarioId,
            solicitadoPor,
            estado,
            intento.Mensaje,
            intento.TerminadoUtc,
            intento.ConstanciaFiscalId ?? intento.OpinionCumplimientoId);
    }

    private Task<bool> PuedeVerAsync(int? usuarioId, int empresaId, CancellationToken ct)
        => new AccesoEmpresas(this._db, usuarioId).PuedeAsync(empresaId, ct);

    // Ano y mes en la hora de Mexico, que es la del SAT: una opinion descargada
    // el 1 de enero a las 2 de la mañana UTC es de diciembre, y asi cuenta.
    private static (int Anio, int Mes) PeriodoDe(DateTime utc)
    {
        var mexico = HoraMexico.DesdeUtc(utc);
        return (mexico.Year, mexico.Month);
    }

    /// <summary>
    /// A null year or month matches anything. A month without a year matches that month in every
    /// year.
    /// </summary>
    private static bool Coincide((int Anio, int Mes) periodo, int? anio, int? mes)
    {
        if (anio is not null && periodo.Anio != anio)
        {
            return false;
        }

        return mes is null || periodo.Mes == mes;
    }

    // Cuando el portal devolvio el documento pero no hay PDF guardado para
    // avisarle al cliente en vez de mentirle.
    private static DescargaPdf SinArchivo(string tipo)
    {
        return new DescargaPdf($"{tipo}.pdf", ResultadoLectura.Falta());
    }
}
