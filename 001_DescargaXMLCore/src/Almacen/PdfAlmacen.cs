/*
 * Describes where each pending PDF on a tracked EF Core entity should be stored. Ranuras matches
 * the entity's runtime type and yields one or more slots. Each slot names the property holding the
 * unsaved PDF, the navigation to its stored-file record, and a delegate that works out company,
 * file type, folder and file name. Nothing in a delegate runs until it is invoked, so company RFC
 * lookups and navigation loads happen only for slots the caller actually resolves. Huella
 * fingerprints PDF contents.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Security.Cryptography;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Core.Almacen;

/// <summary>
/// Un solo pdf migrado que guardar: dónde guardarlo (empresa, tipo, carpeta y
/// nombre de archivo).
/// </summary>
public sealed record DestinoPdf(
    int EmpresaId,
    TipoArchivoAlmacen Tipo,
    string Carpeta,
    string NombreArchivo);

/// <summary>Cómo encontrar un pdf en una entidad (propiedad y navegación del archivo) y dónde guardarlo.</summary>
public sealed record RanuraPdf(
    string PropiedadPdf,
    string NavegacionArchivo,
    Func<CancellationToken, Task<DestinoPdf>> Destino);

/// <summary>
/// Las ranuras pdf de cada entidad migrada, con la carpeta y el nombre de archivo que le
/// corresponden a cada una.
/// La entidad no reconocida no se migra: no tiene pdf.
/// </summary>
public static class ReglasPdfAlmacen
{
    /// <summary>
    /// Returns the SHA-256 of the bytes as 64 lowercase hex characters, so identical contents
    /// always give the same string.
    /// </summary>
    public static string Huella(byte[] contenido)
        => Convert.ToHexString(SHA256.HashData(contenido)).ToLowerInvariant();

    /// <param name="rfcDe">Del rfc de la empresa cuando el nombre del archivo lo necesita.</param>
    public static IEnumerable<RanuraPdf> Ranuras(EntityEntry entrada, Func<int, Task<string>> rfcDe)
    {
        // Being an iterator, this switch runs on first enumeration rather than at the call, and an
        // entity of any type not listed yields an empty sequence.
        switch (entrada.Entity)
        {
            case OpinionCumplimiento o:
                yield return new RanuraPdf(nameof(OpinionCumplimiento.PdfPorGuardar),
                    nameof(OpinionCumplimiento.Archivo), async ct =>
                {
                    var rfc = await rfcDe(o.EmpresaId);
                    // Mes packs year and month as year*100+month: 202403 gives folder year 2024,
                    // month 3 and the name segment "2024-03".
                    var imss = o.Institucion == InstitucionOpinion.Imss;
                    var tipo = imss ? "OpinionIMSS" : "Opinion32D";
                    return new DestinoPdf(o.EmpresaId,
                        imss ? TipoArchivoAlmacen.OpinionImss : TipoArchivoAlmacen.OpinionSat,
                        RutasAlmacen.CarpetaMes(o.Mes / 100, o.Mes % 100),
                        $"{tipo}_{rfc}_{o.Mes / 100:0000}-{o.Mes % 100:00}_{o.Sentido}.pdf");
                });
                break;

            case ConstanciaFiscal c:
                yield return new RanuraPdf(nameof(ConstanciaFiscal.PdfPorGuardar),
                    nameof(ConstanciaFiscal.Archivo), async ct =>
                {
                    var rfc = await rfcDe(c.EmpresaId);
                    // Folder and name use the converted Mexico date, so a download near UTC
                    // midnight can land in a different day or month than its UTC timestamp shows.
                    var fecha = HoraMexico.DesdeUtc(c.DescargadaUtc);
                    return new DestinoPdf(c.EmpresaId, TipoArchivoAlmacen.Constancia,
                        RutasAlmacen.CarpetaMes(fecha.Year, fecha.Month),
                        $"CSF_{rfc}_{fecha:yyyy-MM-dd}.pdf");
                });
                break;

            case DocumentoDeclaracion d:
                yield return new RanuraPdf(nameof(DocumentoDeclaracion.PdfPorGuardar),
                    nameof(DocumentoDeclaracion.Archivo), async ct =>
                {
                    // The parent declaration may not be loaded yet; it is fetched through this
                    // change-tracker entry, so the delegate must run while the entry's context is
                    // still usable.
                    if (d.DeclaracionSat == null)
                        await entrada.Reference(nameof(DocumentoDeclaracion.DeclaracionSat)).LoadAsync(ct);
                    var decl = d.DeclaracionSat!;
                    var rfc = await rfcDe(decl.EmpresaId);
                    // Every family other than Diot and Anual is filed as a monthly declaration.
                    var tipo = decl.Familia switch
                    {
                        FamiliaDeclaracion.Diot => TipoArchivoAlmacen.Diot,
                        FamiliaDeclaracion.Anual => TipoArchivoAlmacen.DeclaracionAnual,
                        _ => TipoArchivoAlmacen.DeclaracionMensual,
                    };
                    // Ejercicio 2024 with Periodo 3 formats as "2024-03"; the operation number and
                    // document type keep several documents of one declaration from colliding.
                    return new DestinoPdf(decl.EmpresaId, tipo,
                        RutasAlmacen.CarpetaPeriodo(decl.Ejercicio, decl.Periodo),
                        $"{rfc}_{decl.Familia}_{decl.Ejercicio:D4}-{decl.Periodo:D2}_{decl.NumeroOperacion}_{d.TipoDocumento}.pdf");
                });
                break;

            case AcuseContabilidad a:
                yield return new RanuraPdf(nameof(AcuseContabilidad.PdfPorGuardar),
                    nameof(AcuseContabilidad.Archivo), async ct =>
                {
                    // As with declarations, the shipment is loaded on demand because company,
                    // year, period and naming data all come from it rather than from the acuse.
                    if (a.Envio == null)
                        await entrada.Reference(nameof(AcuseContabilidad.Envio)).LoadAsync(ct);
                    var env = a.Envio!;
                    var rfc = await rfcDe(env.EmpresaId);
                    return new DestinoPdf(env.EmpresaId, TipoArchivoAlmacen.ContabilidadElectronica,
                        RutasAlmacen.CarpetaPeriodo(env.Ejercicio, env.Periodo),
                        DescargaXML.Core.ContabilidadElectronica.EvaluadorContabilidadElectronica.NombreArchivo(
                            rfc, env.Ejercicio, env.Periodo, env.TipoArchivo, env.Folio, a.Tipo));
                });
                break;

            case NotificacionBuzon n:
                // A buzón notification yields three slots, for notice, act and acknowledgement,
                // sharing folder and folio and differing only in the name suffix.
                foreach (var (prop, arch, nombre) in ((string Prop, string Navegacion, string Nombre)[])
                         [
                             (nameof(NotificacionBuzon.PdfAvisoPorGuardar), nameof(NotificacionBuzon.ArchivoAviso), "Aviso"),
                             (nameof(NotificacionBuzon.PdfActoPorGuardar), nameof(NotificacionBuzon.ArchivoActo), "Acto"),
                             (nameof(NotificacionBuzon.PdfAcusePorGuardar), nameof(NotificacionBuzon.ArchivoAcuse), "Acuse"),
                         ])
                {
                    // Each delegate captures its own nombre, since the deconstructed foreach
                    // variables are fresh on every iteration.
                    yield return new RanuraPdf(prop, arch, async ct =>
                    {
                        var rfc = await rfcDe(n.EmpresaId);
                        // FechaNotificacion's year and month are used as stored, with no time-zone
                        // conversion, unlike the constancia date.
                        return new DestinoPdf(n.EmpresaId, TipoArchivoAlmacen.BuzonTributario,
                            RutasAlmacen.CarpetaMes(n.FechaNotificacion.Year, n.FechaNotificacion.Month),
                            $"Buzon_{rfc}_{n.Folio}_{nombre}.pdf");
                    });
                }
                break;

            case VisorNominaAnual v:
                yield return new RanuraPdf(nameof(VisorNominaAnual.PdfDetalleMensualPorGuardar),
                    nameof(VisorNominaAnual.ArchivoDetalleMensual), async ct =>
                {
                    var rfc = await rfcDe(v.EmpresaId);
                    // The payroll viewer has a single slot, the monthly detail PDF, filed in a
                    // per-year folder.
                    return new DestinoPdf(v.EmpresaId, TipoArchivoAlmacen.VisorNomina,
                        RutasAlmacen.CarpetaAnual(v.Ejercicio), $"VisorNomina_{rfc}_{v.Ejercicio}.pdf");
                });
                break;
        }
    }
}
