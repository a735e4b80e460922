/*
 * Runs one portal attempt for the electronic-accounting document type. EjecutarIntentoAsync loads
 * the attempt, marks it in process, picks the years, reads which saved folios already have acuses,
 * and hands that to the portal client through ServicioIntentosPortalSat.DescargarConEfirmaAsync.
 * Whatever rows come back, even from a failed or cancelled query, go to GuardarAsync, which only
 * changes tracked entities; AgregarAcuse keeps one acuse per type and envío. The attempt state,
 * the log line and all rows are written by the single SaveChangesAsync at the end.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.ContabilidadElectronica;

/// <summary>
/// La contabilidad electrónica como documento del portal: consulta los envíos del ejercicio pedido
/// (o del anterior y el actual), guarda los que lista el SAT y los acuses en PDF que se bajaron.
/// Lo leído se guarda aunque la consulta se corte a la mitad.
/// </summary>
public sealed class ServicioContabilidadElectronicaPortal : IDocumentoPortalSat
{
    /// <summary>
    /// Time limit handed to DescargarConEfirmaAsync for one attempt.
    /// </summary>
    private static readonly TimeSpan LimiteIntento = TimeSpan.FromMinutes(10);

    private readonly AppDbContext _db;
    private readonly IClientePortalSat _cliente;
    private readonly ServicioIntentosPortalSat _intentos;

    public ServicioContabilidadElectronicaPortal(AppDbContext db, IClientePortalSat cliente, ServicioIntentosPortalSat intentos)
    {
        _db = db;
        _cliente = cliente;
        _intentos = intentos;
    }

    public TipoDocumentoPortalSat Tipo => TipoDocumentoPortalSat.ContabilidadElectronica;

    public async Task EjecutarIntentoAsync(int intentoId, CancellationToken ct)
    {
        var intento = await _intentos.CargarAsync(intentoId, ct);
        // An unknown attempt id ends the call without marking or saving anything.
        if (intento == null) return;
        var empresa = intento.Empresa;
        await _intentos.MarcarEnProcesoAsync(intento, ct);

        // Sin ejercicio pedido: el anterior y el actual, en hora de México.
        var anio = HoraMexico.DesdeUtc(_intentos.Ahora).Year;
        // `is > 0` is false for null, zero or negative values. With no valid Ejercicio at
        // Mexico-time year Y the list is [Y-1, Y]; with Ejercicio set it holds only that year.
        List<int> ejercicios = intento.Ejercicio is > 0 ? [intento.Ejercicio.Value] : [anio - 1, anio];

        // No-tracking projection of only the folio and each acuse's type and status: no PDF bytes
        // are loaded, and these rows never collide with the tracked ones GuardarAsync loads later.
        var guardados = await _db.EnviosContabilidad.AsNoTracking()
            .Where(e => e.EmpresaId == empresa.Id && ejercicios.Contains(e.Ejercicio))
            .Select(e => new { e.Folio, Acuses = e.Acuses.Select(a => new { a.Tipo, a.EstatusAlBajar }).ToList() })
            .ToListAsync(ct);
        var conRecepcion = guardados.Where(g => g.Acuses.Any(a => a.Tipo == TipoAcuseContabilidad.Recepcion))
            .Select(g => g.Folio).ToHashSet();
        // Processing-acuse status per folio. Folios are unique per company and there is one acuse
        // per type and envío, so each folio gets at most one entry.
        var procesamiento = new Dictionary<string, EstatusEnvioContabilidad>();
        foreach (var g in guardados)
            foreach (var a in g.Acuses.Where(a => a.Tipo == TipoAcuseContabilidad.Procesamiento))
                procesamiento[g.Folio] = a.EstatusAlBajar;
        var consulta = new ConsultaContabilidad(ejercicios, conRecepcion, procesamiento);

        var resultado = await _intentos.DescargarConEfirmaAsync(intento, LimiteIntento,
            (credenciales, token) => _cliente.ConsultarContabilidadAsync(credenciales, empresa.Rfc, consulta, token),
            (paso, mensaje) => ResultadoContabilidad.Fallo(paso, mensaje), ct);

        // One timestamp shared by the new rows, the changed rows and the attempt result.
        var ahora = _intentos.Ahora;
        // Lo leído se guarda aun si el intento se canceló, igual que el resultado.
        var (nuevos, acuses) = await GuardarAsync(empresa.Id, resultado.Envios, ahora, CancellationToken.None);
        // A label such as "Contabilidad electrónica Y-1, Y", used in both summaries.
        var etiqueta = $"Contabilidad electrónica {string.Join(", ", ejercicios)}";
        if (resultado.Exito)
        {
            intento.Estado = EstadoIntentoPortalSat.Exitoso;
            intento.PasoFallido = null;
            // A blank message is stored as null, so the summary below adds no "Aviso" part.
            intento.Mensaje = string.IsNullOrWhiteSpace(resultado.Mensaje) ? null : ServicioIntentosPortalSat.Recortar(resultado.Mensaje);
            var resumen = $"{etiqueta}: {resultado.Envios.Count} envíos leídos, {nuevos} nuevos, {acuses} acuses";
            // With 12 envíos read, 3 new and 5 acuses, the summary reads "...: 12 envíos leídos, 3
            // nuevos, 5 acuses", plus ". Aviso: " and the message when one exists.
            _intentos.RegistrarResultado(intento, ahora, true, ServicioIntentosPortalSat.ConCierre(
                intento.Mensaje is null ? resumen : resumen + ". Aviso: " + intento.Mensaje, resultado.CierreSesion));
        }
        else
        {
            intento.Estado = EstadoIntentoPortalSat.Fallido;
            // A failure without a step number is recorded as step 0.
            intento.PasoFallido = resultado.PasoFallido ?? 0;
            intento.Mensaje = ServicioIntentosPortalSat.Recortar(resultado.Mensaje);
            _intentos.RegistrarResultado(intento, ahora, false, ServicioIntentosPortalSat.ConCierre(
                $"{etiqueta} falló en el paso {intento.PasoFallido}: {intento.Mensaje} ({nuevos} envíos nuevos y {acuses} acuses antes del fallo)",
                resultado.CierreSesion));
        }
        // This is the only save for the whole attempt. It uses CancellationToken.None so that a
        // cancelled run still stores its rows and its result.
        await _db.SaveChangesAsync(CancellationToken.None);
    }

    /// <summary>
    /// Agrega los envíos que no estaban (por folio), actualiza el estatus de los que sí, y agrega o
    /// reemplaza sus acuses con los PDF bajados. No guarda: lo hace el llamante junto con el intento.
    /// </summary>
    private async Task<(int Nuevos, int Acuses)> GuardarAsync(int empresaId, IReadOnlyList<EnvioLeido> leidos, DateTime ahora, CancellationToken ct)
    {
        // When no rows were read, no query runs and the result is (0, 0).
        if (leidos.Count == 0) return (0, 0);

        var folios = leidos.Select(l => l.Fila.Folio).Distinct().ToList();
        // Tracked load with Acuses included, so AgregarAcuse finds the existing acuses and changes
        // them in place. The unique (EmpresaId, Folio) index keeps ToDictionaryAsync from meeting
        // a repeated folio.
        var porFolio = await _db.EnviosContabilidad.Include(e => e.Acuses)
            .Where(e => e.EmpresaId == empresaId && folios.Contains(e.Folio))
            .ToDictionaryAsync(e => e.Folio, ct);

        int nuevos = 0, acuses = 0;
        foreach (var l in leidos)
        {
            var f = l.Fila;
            // A new envío goes into porFolio at once. A folio listed twice in leidos then updates
            // the first entity instead of inserting a second row, which the unique folio index
            // would reject.
            if (!porFolio.TryGetValue(f.Folio, out var envio))
            {
                // A null Motivo or NombreArchivo becomes "" because both columns are NOT NULL.
                envio = new EnvioContabilidad
                {
                    EmpresaId = empresaId,
                    Folio = f.Folio,
                    Ejercicio = f.Ejercicio,
                    Periodo = f.Periodo,
                    Motivo = f.Motivo ?? "",
                    TipoArchivo = f.TipoArchivo,
                    TipoEnvio = f.TipoEnvio,
                    NombreArchivo = f.NombreArchivo ?? "",
                    FechaRecepcion = f.FechaRecepcion,
                    Estatus = f.Estatus,
                    EstatusTexto = f.EstatusTexto,
                    PrimeraVezUtc = ahora,
                    ActualizadoUtc = ahora
                };
                _db.EnviosContabilidad.Add(envio);
                porFolio[f.Folio] = envio;
                nuevos++;
            }
            else if (envio.Estatus != f.Estatus || envio.EstatusTexto != f.EstatusTexto || envio.Motivo != (f.Motivo ?? ""))
            {
                // Reached only when Estatus, EstatusTexto or Motivo (null read as "") changed, so
                // ActualizadoUtc marks the last real change. Ejercicio, Periodo and the other
                // fields keep the values from the first read.
                envio.Estatus = f.Estatus;
                envio.EstatusTexto = f.EstatusTexto;
                envio.Motivo = f.Motivo ?? "";
                envio.ActualizadoUtc = ahora;
            }

            // Each acuse is counted only when Normalizar returns bytes; a null leaves any stored
            // acuse as it was.
            if (AgregarAcuse(envio, TipoAcuseContabilidad.Recepcion, ValidadorPdf.Normalizar(l.PdfRecepcion), f.Estatus, ahora)) acuses++;
            if (AgregarAcuse(envio, TipoAcuseContabilidad.Procesamiento, ValidadorPdf.Normalizar(l.PdfProcesamiento), f.Estatus, ahora)) acuses++;
        }
        return (nuevos, acuses);
    }

    /// <summary>Un acuse por tipo y envío: el que se vuelve a bajar reemplaza al anterior.</summary>
    private static bool AgregarAcuse(EnvioContabilidad envio, TipoAcuseContabilidad tipo, byte[]? pdf, EstatusEnvioContabilidad estatus, DateTime ahora)
    {
        // With no PDF, nothing changes and nothing is counted.
        if (pdf is null) return false;
        var acuse = envio.Acuses.FirstOrDefault(a => a.Tipo == tipo);
        if (acuse is null)
        {
            // It is added through the envío's Acuses collection, so it is saved under the envío's
            // key even when the envío itself is new in this run.
            acuse = new AcuseContabilidad { Tipo = tipo };
            envio.Acuses.Add(acuse);
        }
        // EstatusAlBajar stores the envío status at download time, and the next run reads it back
        // into the procesamiento dictionary.
        acuse.EstatusAlBajar = estatus;
        acuse.PdfPorGuardar = pdf;
        acuse.TamanoBytes = pdf.Length;
        acuse.DescargadoUtc = ahora;
        return true;
    }
}
