using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.Servicios;
using DescargaXML.Core.Almacen;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Opinión de Cumplimiento IMSS descargada del Buzón IMSS con la e.firma de la empresa.
/// El sentido se clasifica a partir del texto del PDF y la opinión se guarda con su folio.
/// Las empresas exentas sin trabajadores no asimilados no se evalúan en el mes.
/// </summary>
public class ServicioOpinionesImss : ServicioOpinionesBase
{
    // Mensaje del intento cuando el Buzón del IMSS rechaza la descarga porque el patrón
    // debe activar el buzón o registrar medios de contacto: reintentarlo no cambia la
    // respuesta, así que no se intenta más en el mes.
    public const string PrefijoBuzonSinActivar = "El Buzón IMSS de la empresa pide activación o medios de contacto";

    private readonly IClienteBuzonImss _cliente;
    private readonly IDetectorNominaImss _detector;

    // La detección de nómina es opcional; sin ella se usa SinDeteccionNomina.
    public ServicioOpinionesImss(
        AppDbContext db,
        IClienteBuzonImss cliente,
        ServicioIntentosPortalSat intentos,
        DocumentosAlmacen? documentos = null,
        IDetectorNominaImss? detector = null)
        : base(db, intentos, documentos)
    {
        _cliente = cliente;
        _detector = detector ?? new SinDeteccionNomina();
    }

    public override TipoDocumentoPortalSat Tipo => TipoDocumentoPortalSat.OpinionImss;
    public override InstitucionOpinion Institucion => InstitucionOpinion.Imss;

    protected override IQueryable<Empresa> PorIntentar()
    {
        // Se apartan las empresas cuyo buzón pidió activación en un intento fallido de
        // este mes.
        var (inicio, fin) = HoraMexico.MesEnCursoUtc(Ahora);
        var prefijo = PrefijoBuzonSinActivar;
        return base.PorIntentar()
            .Where(e => !Db.IntentosPortalSat.Any(i =>
                i.EmpresaId == e.Id
                && i.TipoDocumento == TipoDocumentoPortalSat.OpinionImss
                && i.Estado == EstadoIntentoPortalSat.Fallido
                && i.CreadoUtc >= inicio
                && i.CreadoUtc < fin
                && i.Mensaje != null
                && i.Mensaje.StartsWith(prefijo)));
    }

    public override async Task<IReadOnlyList<int>> EmpresasPorIntentarAsync(CancellationToken ct)
    {
        var ids = await PorIntentar()
            .OrderBy(e => e.Id)
            .Select(e => e.Id)
            .ToListAsync(ct);

        // Las que no se evalúan este mes se apartan y el resto se intenta normal.
        var noEvaluadas = await NoEvaluadasEsteMesAsync(ids, ct);
        // Keeps the ascending id order of the query.
        return ids.Where(id => !noEvaluadas.Contains(id)).ToList();
    }

    public override async Task<bool> DebeIntentarseAsync(int empresaId, CancellationToken ct)
    {
        var debe = await PorIntentar().AnyAsync(e => e.Id == empresaId, ct);
        if (debe)
        {
            // Exemptions are checked only when the base filter already accepts the company.
            debe = !(await NoEvaluadasEsteMesAsync([empresaId], ct)).Contains(empresaId);
        }

        return debe;
    }

    /// <summary>
    /// De los ids dados, los que tienen exención de opinión IMSS vigente este mes y que,
    /// según la detección de nómina, no se evalúan.
    /// </summary>
    public async Task<IReadOnlySet<int>> NoEvaluadasEsteMesAsync(
        IReadOnlyCollection<int> empresaIds, CancellationToken ct)
    {
        // Year, month and day are taken in Mexico time, so near midnight they can differ from the
        // UTC date.
        var hoy = HoraMexico.DesdeUtc(Ahora);

        var exentos = await Db.ExclusionesObligacion.AsNoTracking()
            .Where(ExclusionesOpinionImss.VigenteEn(hoy.Year, hoy.Month))
            .Where(e => empresaIds.Contains(e.EmpresaId))
            .Select(e => e.EmpresaId)
            .Distinct()
            .ToListAsync(ct);

        var noEvaluadas = new HashSet<int>();
        var dia = DateOnly.FromDateTime(hoy);
        // The detector is queried once per exempt company only; non-exempt ids are never looked
        // up.
        foreach (var empresaId in exentos)
        {
            var noAsimilados = await _detector.UltimoReciboNoAsimiladoAsync(empresaId, dia, ct) is not null;
            // Every id here already has a current exemption, hence the fixed true; the detector
            // decides the rest.
            if (!ExclusionesOpinionImss.SeEvalua(true, noAsimilados))
            {
                noEvaluadas.Add(empresaId);
            }
        }

        return noEvaluadas;
    }

    protected override bool SinMasIntentosEsteMes(string? mensajeUltimoFallido)
        => mensajeUltimoFallido?.StartsWith(PrefijoBuzonSinActivar, StringComparison.Ordinal) == true;

    public override async Task EjecutarIntentoAsync(int intentoId, CancellationToken ct)
    {
        var intento = await Intentos.IniciarAsync(intentoId, ct);
        if (intento is null)
        {
            return;
        }

        var empresa = intento.Empresa!;
        var resultado = await Intentos.DescargarConEfirmaAsync(
            intento,
            LimiteIntentoImss,
            (credenciales, token) => _cliente.DescargarOpinionImssAsync(credenciales, empresa.Rfc, token),
            (paso, mensajeFallo) => ResultadoOpinionImss.Fallo(paso, mensajeFallo, null, false),
            ct);

        // One timestamp for the stored opinion and the recorded result.
        var ahora = Ahora;

        // Si el PDF recibido no es válido, el intento se trata como fallido.
        byte[]? pdf = null;
        if (resultado.Exito)
        {
            pdf = ValidadorPdf.Normalizar(resultado.Pdf);
            if (pdf is null)
            {
                // Step 6 marks an unusable PDF; the session-close info is kept so the message
                // still reports it.
                resultado = ResultadoOpinionImss.Fallo(6, "El Buzón IMSS no entregó un PDF válido", resultado.CierreSesion, false);
            }
        }

        string mensaje;
        if (pdf is not null)
        {
            var (sentido, frase) = ClasificadorSentidoImss.Clasificar(resultado.TextoPdf);

            // An empty phrase means the text matched no known result; the opinion is still saved
            // and the attempt counts as successful.
            var reconocido = frase.Length > 0;
            var folio = LectorCadenaOriginalImss.Leer(resultado.TextoPdf!).Folio;
            await GuardarOpinionAsync(
                intento, pdf, sentido, "IMSS",
                reconocido ? frase : "Sentido no reconocido", folio, ahora, ct);
            mensaje = ServicioIntentosPortalSat.ConCierre(
                reconocido
                    ? $"Opinión IMSS \"{frase}\" descargada ({pdf.Length} bytes, origen {intento.Origen})"
                    : $"Opinión IMSS descargada con sentido no reconocido ({pdf.Length} bytes, origen {intento.Origen}); revisar el PDF",
                resultado.CierreSesion);
        }
        else
        {
            // The prefix is what PorIntentar and SinMasIntentosEsteMes look for; dropping it lets
            // a mailbox that needs activation be retried all month.
            mensaje = resultado.BuzonSinActivar
                ? $"{PrefijoBuzonSinActivar}: {resultado.Mensaje}"
                : resultado.Mensaje;
            MarcarFallido(intento, resultado.PasoFallido, mensaje);
            // Built after MarcarFallido because it reads the step and message that call stored on
            // the attempt.
            mensaje = ServicioIntentosPortalSat.ConCierre(
                $"Opinión IMSS falló en el paso {intento.PasoFallido}: {intento.Mensaje}", resultado.CierreSesion);
        }

        Intentos.RegistrarResultado(intento, ahora, pdf is not null, mensaje);
        await Db.SaveChangesAsync(ct);
    }

    // Tiempo máximo de cada intento de descarga.
    private static readonly TimeSpan LimiteIntentoImss = TimeSpan.FromMinutes(5);
}
