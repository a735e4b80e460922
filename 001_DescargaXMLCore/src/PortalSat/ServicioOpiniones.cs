using DescargaXML.Core.Servicios;
using System;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Opinión del cumplimiento de obligaciones fiscales (Art. 32-D) mediante EFirma en el portal del SAT.
///
/// Cada empresa genera su propia opinión, por lo que el intento es por empresa.
/// </summary>
public class ServicioOpiniones : ServicioOpinionesBase
{
    private readonly IClientePortalSat _cliente;

    public ServicioOpiniones(AppDbContext db, IClientePortalSat cliente, ServicioIntentosPortalSat intentos,
        DocumentosAlmacen? documentos = null) : base(db, intentos, documentos)
    {
        _cliente = cliente;
    }

    public override TipoDocumentoPortalSat Tipo => TipoDocumentoPortalSat.Opinion;

    public override DescargaXML.Core.Dominio.InstitucionOpinion Institucion => DescargaXML.Core.Dominio.InstitucionOpinion.Sat;

    public override async Task EjecutarIntentoAsync(int intentoId, CancellationToken ct)
    {
        var intento = await Intentos.IniciarAsync(intentoId, ct);
        // A null attempt means it could not be started, so return without recording a result or
        // saving.
        if (intento is null) return;
        var empresa = intento.Empresa;

        // Descarga con EFirma, dentro del límite del intento.
        var resultado = await Intentos.DescargarConEfirmaAsync(intento, LimiteIntento,
            (c, t) => _cliente.DescargarOpinionAsync(c, empresa.Rfc, t),
            (paso, m) => ResultadoOpinion.Fallo(paso, m), ct);

        // Read once so the stored opinion and the attempt result share the same timestamp.
        var ahora = Ahora;

        // La descarga puede terminar "bien" sin darnos un PDF válido. Eso no es éxito: el validador devuelve
        // los bytes del PDF o nada.
        byte[]? pdf = null;
        if (resultado.Exito)
        {
            pdf = ValidadorPdf.Normalizar(resultado.Pdf);
            // A rejected PDF becomes a step 6 failure and keeps the session-close note from the
            // download.
            if (pdf is null)
                resultado = ResultadoOpinion.Fallo(6, "El portal no entregó un PDF válido", resultado.CierreSesion);
        }

        string detalle;
        if (pdf is not null)
        {
            // Se guarda la opinión con su sentido, sea positiva o negativa.
            var sentido = ClasificadorSentido.Clasificar(resultado.Estatus, resultado.Valor);
            // Missing status or value are stored as empty strings, while the sentido is classified
            // from the raw, possibly null, values.
            await GuardarOpinionAsync(intento, pdf, sentido, resultado.Estatus ?? "", resultado.Valor ?? "",
                resultado.Folio, ahora, ct);
            detalle = ServicioIntentosPortalSat.ConCierre(
                $"Opinión {resultado.Valor} descargada (folio {resultado.Folio}, {pdf.Length} bytes, origen {intento.Origen})",
                resultado.CierreSesion);
        }
        else
        {
            // Must run before the detail is built, because the message reads the step and text
            // back from the attempt.
            MarcarFallido(intento, resultado.PasoFallido, resultado.Mensaje);
            detalle = ServicioIntentosPortalSat.ConCierre(
                $"Opinión falló en el paso {intento.PasoFallido}: {intento.Mensaje}", resultado.CierreSesion);
        }

        Intentos.RegistrarResultado(intento, ahora, exito: pdf is not null, detalle);
        // One save persists the opinion or the failure together with the attempt result.
        await Db.SaveChangesAsync(ct);
    }
}
