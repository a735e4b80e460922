/*
 * Handles manual upload of fiscal PDFs: it reads each file into a row, binds the row to an active
 * company, checks required fields, date range and duplicates, and then stores the document where
 * it belongs. LeerAsync normalizes and detects the PDF and then calls RevisarAsync, which can also
 * be run again on rows already shown. GuardarAsync always re-runs RevisarAsync and saves only rows
 * left in Leido. It then writes to declarations, electronic accounting submissions, tax-status
 * records or compliance opinions, logs the upload and asks the pending-items notifier to
 * re-evaluate the affected sources for that company.
 */
using System;
using System.Buffers.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.ContabilidadElectronica;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.CargaManual;

/// <summary>
/// Holds no per-row state: everything about a file travels in the RenglonCarga passed in, and all
/// writes go through the shared AppDbContext, so pending changes from one step reach the next
/// SaveChangesAsync.
/// </summary>
public sealed class ServicioCargaManual
{
    private readonly AppDbContext _db;
    private readonly TimeProvider _reloj;
    private readonly Declaraciones.ServicioObligaciones _obligaciones;
    /// <summary>
    /// Optional: when null, saving skips the pending-items re-evaluation.
    /// </summary>
    private readonly Pendientes.IAvisoPendientes? _avisoPendientes;
    /// <summary>
    /// Optional: when null, regimes are not read from a saved tax-status record, but its
    /// obligations still are.
    /// </summary>
    private readonly Declaraciones.ServicioRegimenes? _regimenes;

    public ServicioCargaManual(AppDbContext db, TimeProvider reloj, Declaraciones.ServicioObligaciones obligaciones,
        Pendientes.IAvisoPendientes? avisoPendientes = null, Declaraciones.ServicioRegimenes? regimenes = null)
    {
        _db = db;
        _reloj = reloj;
        _obligaciones = obligaciones;
        _avisoPendientes = avisoPendientes;
        _regimenes = regimenes;
    }

    /// <summary>
    /// Lee un archivo de la carga.
    /// </summary>
    public async Task<RenglonCarga> LeerAsync(int indice, string nombreArchivo, byte[] contenido, CancellationToken ct)
    {
        var renglon = new RenglonCarga { Indice = indice, NombreArchivo = nombreArchivo };

        // Normalizar returns null for anything it does not accept as a PDF; otherwise the returned
        // bytes, not the raw upload, are used for detection and for the tax-status fingerprint.
        var pdf = ValidadorPdf.Normalizar(contenido);
        if (pdf is null)
        {
            renglon.Estado = EstadoRenglonCarga.NoEsPdf;
            renglon.Mensaje = "El archivo no es un PDF.";
            return renglon;
        }

        renglon.Datos = DetectorDocumento.Detectar(pdf);
        // Whether an RFC came out of the PDF decides how RevisarAsync binds the company: by RFC
        // when read, by the user's choice otherwise.
        renglon.RfcLeido = !string.IsNullOrWhiteSpace(renglon.Datos.Rfc);

        // The PDF bytes are passed so the tax-status duplicate check, which hashes them, can run
        // on first read.
        await RevisarAsync(renglon, ct, pdf);
        return renglon;
    }

    /// <summary>
    /// Revisa un renglón ya leído: amarra la empresa y checa duplicados. No
    /// toca los datos que leyó, así que con esto revisan los lotes que ya están
    /// en pantalla, igual que los que se acaban de subir.
    /// </summary>
    public async Task RevisarAsync(RenglonCarga renglon, CancellationToken ct, byte[]? pdf = null)
    {
        // NoEsPdf is final; the row keeps that state and message.
        if (renglon.Estado == EstadoRenglonCarga.NoEsPdf)
        {
            return;
        }

        // El RFC que viene en el documento amarra la empresa. Sin RFC, el
        // usuario la elige.
        if (renglon.RfcLeido && !string.IsNullOrWhiteSpace(renglon.Datos.Rfc))
        {
            // Trimmed and upper-cased before the lookup, so " abc123 " is matched as "ABC123"
            // against Empresas.Rfc.
            var rfc = (renglon.Datos.Rfc ?? "").Trim().ToUpperInvariant();

            var empresaId = await _db.Empresas.AsNoTracking()
                .Where(e => e.Activa && e.Rfc == rfc)
                .Select(e => (int?)e.Id)
                .FirstOrDefaultAsync(ct);

            // A readable RFC with no active company is a rejection, not a prompt: EmpresaId is
            // cleared so a company picked earlier is not kept.
            if (empresaId is null)
            {
                renglon.EmpresaId = null;
                renglon.Estado = EstadoRenglonCarga.Rechazado;
                renglon.Mensaje = $"El PDF es del RFC {rfc}, que no es una empresa activa de Control Agent.";
                return;
            }

            renglon.EmpresaId = empresaId;
        }
        else
        {
            // Without an RFC, the company the user picked must still exist and be active; a null
            // or inactive id sends the row back to capture.
            if (renglon.EmpresaId is not { } eid ||
                !await _db.Empresas.AsNoTracking().AnyAsync(e => e.Id == eid && e.Activa, ct))
            {
                renglon.Estado = EstadoRenglonCarga.FaltaCapturar;
                renglon.Mensaje = "Elige la empresa.";
                return;
            }
        }

        // Checks run in a fixed order (company, missing fields, date, duplicates), and the first
        // failure sets the state and message and stops.
        var faltantes = CamposObligatorios.Faltantes(renglon.Datos);
        if (faltantes.Count > 0)
        {
            renglon.Estado = EstadoRenglonCarga.FaltaCapturar;
            renglon.Mensaje = "Falta: " + string.Join(", ", faltantes);
            return;
        }

        var problemaFecha = FechaInvalida(renglon.Datos.Fecha!.Value);
        if (problemaFecha is not null)
        {
            renglon.Estado = EstadoRenglonCarga.FaltaCapturar;
            renglon.Mensaje = problemaFecha;
            return;
        }

        // Si ya hay algo igual, no sirve que lo guarden: no se meten duplicados
        // ni en el acuse ni en la opinión.
        var yaExiste = await MotivoYaExisteAsync(renglon, pdf, ct);
        if (yaExiste is not null)
        {
            renglon.Estado = EstadoRenglonCarga.YaExiste;
            renglon.Mensaje = yaExiste;
            return;
        }

        renglon.Estado = EstadoRenglonCarga.Leido;
        // A row that passes every check ends in Leido; the message is kept only to flag data typed
        // by hand.
        renglon.Mensaje = renglon.RfcLeido ? null : "Datos capturados a mano.";
    }

    /// <summary>Una fecha imposible no se guarda: vendría de un PDF corrupto o de
    /// un año que no es.</summary>
    private string? FechaInvalida(DateTime fecha)
    {
        // Example: a date in 1999 is rejected here before the clock is read.
        if (fecha.Year < 2000)
        {
            return $"Fecha inválida: {fecha:yyyy-MM-dd} es anterior al año 2000.";
        }

        // "Today" is the current UTC time moved to Mexico time, and only dates are compared, so
        // any time on today's date passes and anything on tomorrow's date fails.
        var hoy = HoraMexico.DesdeUtc(Ahora).Date;
        if (fecha.Date > hoy)
        {
            return $"Fecha inválida: {fecha:yyyy-MM-dd} es posterior a hoy.";
        }

        return null;
    }

    public async Task<ResultadoGuardado> GuardarAsync(RenglonCarga renglon, byte[]? pdf, string usuario, CancellationToken ct)
    {
        // Saving starts from a fresh review, so a row edited or stale on screen is checked again;
        // anything other than Leido returns a failure with the review's message and writes
        // nothing.
        await RevisarAsync(renglon, ct, pdf);
        if (renglon.Estado != EstadoRenglonCarga.Leido)
        {
            return new ResultadoGuardado(false, renglon.Mensaje ?? "El documento no está listo para guardarse.");
        }

        var datos = renglon.Datos;
        var tipo = datos.Tipo!.Value;
        // Safe to unwrap here: both company branches of RevisarAsync either set EmpresaId or
        // return before Leido.
        var empresaId = renglon.EmpresaId!.Value;

        // The duplicate check is run once more just before writing; a match marks the row YaExiste
        // and nothing is stored.
        var yaExiste = await MotivoYaExisteAsync(renglon, pdf, ct);
        if (yaExiste is not null)
        {
            renglon.Estado = EstadoRenglonCarga.YaExiste;
            renglon.Mensaje = yaExiste;
            return new ResultadoGuardado(false, yaExiste);
        }

        // The same UTC conversion feeds the stored date of tax-status records and opinions and the
        // month key used by the opinion duplicate check.
        var fechaUtc = FechaUtc(datos.Fecha!.Value);
        int? constanciaId = null;
        FuentePendientes fuentes;

        if (tipo is TipoDocumentoCargado.DeclaracionMensual or TipoDocumentoCargado.Diot
            or TipoDocumentoCargado.DeclaracionAnual)
        {
            // Mensual, DIOT o anual: el documento se guarda en su declaración.
            await GuardarDeclaracionAsync(renglon, pdf!, empresaId, ct);
            // The flags tell the notifier which pending lists to recompute: a monthly return also
            // touches declared income; DIOT and annual returns only touch declarations.
            fuentes = tipo == TipoDocumentoCargado.DeclaracionMensual
                ? FuentePendientes.Declaraciones | FuentePendientes.IngresosDeclarados
                : FuentePendientes.Declaraciones;
        }
        else if (tipo == TipoDocumentoCargado.AcuseContabilidad)
        {
            // The accounting receipt path saves its own changes; the declaration path only stages
            // them and they are written by the log save further down.
            await GuardarAcuseContabilidadAsync(renglon, pdf!, empresaId, ct);
            fuentes = FuentePendientes.ContabilidadElectronica;
        }
        else if (tipo == TipoDocumentoCargado.Constancia)
        {
            var constancia = new ConstanciaFiscal
            {
                EmpresaId = empresaId,
                DescargadaUtc = fechaUtc,
                Origen = OrigenLote.Subido,
                PdfPorGuardar = pdf,
                TamanoBytes = pdf!.Length
            };

            _db.ConstanciasFiscales.Add(constancia);
            // Saved at once so the new record's Id can be handed to the obligations reader below.
            await _db.SaveChangesAsync(ct);
            constanciaId = constancia.Id;

            fuentes = FuentePendientes.Declaraciones | FuentePendientes.DocumentosVigentes;
        }
        else
        {
            var sentido = datos.Sentido!.Value;
            // The stored institution text is "IMSS" for IMSS opinions; for SAT opinions it is the
            // letter of the result, with "O" for anything neither positive nor negative.
            var institucion = tipo == TipoDocumentoCargado.OpinionImss ? "IMSS" : sentido switch
            {
                SentidoOpinion.Positiva => "P",
                SentidoOpinion.Negativa => "N",
                _ => "O"
            };

            // A result text read from the PDF wins; otherwise a fixed text is built from the
            // result, worded differently for IMSS and SAT.
            var valorSentido = datos.ValorSentido ?? (tipo == TipoDocumentoCargado.OpinionImss
                ? sentido switch
                {
                    SentidoOpinion.Positiva => "opinión Positiva",
                    SentidoOpinion.Negativa => "opinión Negativa",
                    _ => "Sin opinión"
                }
                : sentido switch
                {
                    SentidoOpinion.Positiva => "POSITIVO",
                    SentidoOpinion.Negativa => "NEGATIVO",
                    _ => "OTRA"
                });

            await ServicioOpinionesBase.RegistrarOpinionAsync(_db, empresaId,
                tipo == TipoDocumentoCargado.OpinionImss ? InstitucionOpinion.Imss : InstitucionOpinion.Sat,
                sentido, institucion, valorSentido, datos.Folio, fechaUtc, OrigenLote.Subido, pdf!, ct);
            await _db.SaveChangesAsync(ct);

            fuentes = FuentePendientes.Opiniones | FuentePendientes.DocumentosVigentes;
        }

        if (constanciaId is { } cid)
        {
            try
            {
                // Obligation reading runs after the tax-status record is committed, so a failure
                // here does not undo the upload.
                await _obligaciones.LeerConstanciaAsync(cid, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                try
                {
                    // Clearing the tracker drops whatever the failed reader left pending, so the
                    // error log is saved alone. It uses CancellationToken.None so the entry is
                    // still written, and if that save also fails the error is swallowed.
                    _db.ChangeTracker.Clear();
                    _db.Logs.Add(new LogEvento
                    {
                        TimestampUtc = Ahora,
                        EmpresaId = empresaId,
                        Tipo = TipoEvento.PortalSat,
                        Exito = false,
                        Mensaje = ServicioIntentosPortalSat.Recortar(
                            $"No se pudo guardar las obligaciones de la constancia {cid}: {ex.Message}")
                    });
                    await _db.SaveChangesAsync(CancellationToken.None);
                }
                catch (Exception)
                {
                    _db.ChangeTracker.Clear();
                }
            }

            // El régimen va aparte: fallar aquí no pide reintentar las
            // obligaciones ya guardadas.
            if (_regimenes is not null)
            {
                try
                {
                    await _regimenes.LeerConstanciaAsync(cid, ct);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // A regime failure is swallowed after discarding its pending changes;
                    // cancellation still propagates because of the filter.
                    _db.ChangeTracker.Clear();
                }
            }
        }

        // Rows typed by hand get a note in the log that the RFC was not checked against the
        // document.
        var aviso = renglon.RfcLeido ? "" : " (datos capturados a mano; RFC no validado)";
        _db.Logs.Add(new LogEvento
        {
            TimestampUtc = Ahora,
            EmpresaId = empresaId,
            Tipo = TipoEvento.PortalSat,
            Exito = true,
            Mensaje = ServicioIntentosPortalSat.Recortar(
                $"Documento subido por {usuario}: {Descripcion(tipo)} \"{renglon.NombreArchivo}\" ({pdf!.Length} bytes).{aviso}")
        });
        // This save commits the log entry together with any declaration changes staged earlier.
        await _db.SaveChangesAsync(ct);
        // The notifier is only called after the data is committed, for this company and the
        // sources chosen above.
        _avisoPendientes?.Reevaluar([empresaId], fuentes);

        renglon.Estado = EstadoRenglonCarga.Guardado;
        renglon.Mensaje = null;
        return new ResultadoGuardado(true, "Guardado.");
    }

    private async Task GuardarDeclaracionAsync(RenglonCarga renglon, byte[] pdf, int empresaId, CancellationToken ct)
    {
        var datos = renglon.Datos;
        var familia = FamiliaDe(datos.Tipo);
        var doc = datos.DocumentoDeclaracion!.Value;
        var numero = datos.NumeroOperacion!.Trim();
        var ahora = Ahora;

        // Documents are loaded with the declaration because completeness is judged from them below
        // and new ones are appended to the same collection.
        var decl = await _db.DeclaracionesSat.Include(x => x.Documentos)
            .FirstOrDefaultAsync(x =>
                x.EmpresaId == empresaId && x.Familia == familia && x.NumeroOperacion == numero, ct);

        var documento = new DocumentoDeclaracion
        {
            TipoDocumento = doc,
            PdfPorGuardar = pdf,
            TamanoBytes = pdf.Length,
            DescargadoUtc = ahora
        };

        if (decl is null)
        {
            // DIOT never carries an amount. Other types fall back to 0 when no amount was read,
            // and that unread case is passed as importeIlegible when the unpaid state is chosen.
            var importe = familia == FamiliaDeclaracion.Diot ? 0m : datos.ImporteACargo ?? 0m;
            var tipo = string.IsNullOrWhiteSpace(datos.TipoDeclaracion) ? "Normal" : datos.TipoDeclaracion!.Trim();
            var linea = string.IsNullOrWhiteSpace(datos.LineaCaptura) ? null : datos.LineaCaptura!.Trim();

            // Text fields are cut to the column sizes used here: 50 characters for the declaration
            // type and 40 for the payment line. An annual return is stored with period 0.
            decl = new DeclaracionSat
            {
                EmpresaId = empresaId,
                Familia = familia,
                Ejercicio = datos.Ejercicio!.Value,
                Periodo = familia == FamiliaDeclaracion.Anual ? 0 : datos.Periodo!.Value,
                NumeroOperacion = numero,
                TipoDeclaracion = tipo.Length > 50 ? tipo[..50] : tipo,
                FechaPresentacion = datos.Fecha!.Value.Date,
                ImporteACargo = importe,
                LineaCaptura = linea is not null && linea.Length > 40 ? linea[..40] : linea,
                Origen = OrigenLote.Subido,
                PrimeraVezUtc = ahora,
                ActualizadaUtc = ahora,
                // La DIOT no paga nada.
                EstadoPago = familia == FamiliaDeclaracion.Diot ? EstadoPagoDeclaracion.NoAplica
                    : doc == TipoDocumentoDeclaracion.Pago ? EstadoPagoDeclaracion.Pagado
                    : Declaraciones.ServicioDeclaracionesPortal.EstadoSinPagar(importe,
                        importeIlegible: datos.ImporteACargo is null, linea)
            };

            // The new declaration and its first document are only added to the context;
            // GuardarAsync's final save writes them.
            decl.Documentos.Add(documento);
            _db.DeclaracionesSat.Add(decl);
            return;
        }

        decl.Documentos.Add(documento);

        // A payment receipt marks an existing declaration as paid whatever state it was in.
        if (doc == TipoDocumentoDeclaracion.Pago)
        {
            decl.EstadoPago = EstadoPagoDeclaracion.Pagado;
        }
        else if (doc == TipoDocumentoDeclaracion.Acuse &&
                 familia != FamiliaDeclaracion.Diot && decl.ImporteACargo == 0 &&
                 datos.ImporteACargo is { } rescatado)
        {
            // La declaración se había bajado en cero y el acuse trae lo de
            // verdad: de una vez arregla "Declaraciones por pagar" y el aviso.
            decl.ImporteACargo = rescatado;

            if (!string.IsNullOrWhiteSpace(datos.LineaCaptura))
            {
                var linea = datos.LineaCaptura!.Trim();
                decl.LineaCaptura = linea.Length > 40 ? linea[..40] : linea;
            }

            // A declaration already marked paid keeps that state; otherwise the unpaid state is
            // recomputed from the rescued amount and the current payment line.
            if (decl.EstadoPago != EstadoPagoDeclaracion.Pagado)
            {
                decl.EstadoPago = Declaraciones.ServicioDeclaracionesPortal
                    .EstadoSinPagar(rescatado, importeIlegible: false, decl.LineaCaptura);
            }
        }

        // Si por fin bajaron el último que faltaba, se apaga el aviso.
        if (decl.AvisoDocumentos is not null &&
            Declaraciones.ServicioDeclaracionesPortal.TieneTodosLosDocumentos(decl))
        {
            decl.AvisoDocumentos = null;
        }

        decl.ActualizadaUtc = ahora;
    }

    /// <summary>Mensual, DIOT o anual — las que se guardan como declaración.</summary>
    private static FamiliaDeclaracion FamiliaDe(TipoDocumentoCargado? tipo)
        => tipo == TipoDocumentoCargado.Diot ? FamiliaDeclaracion.Diot
            : tipo == TipoDocumentoCargado.DeclaracionAnual ? FamiliaDeclaracion.Anual
            : FamiliaDeclaracion.Mensual;

    /// <summary>
    /// Null becomes empty; longer text is cut from the end, so Recortar("abcdef", 4) gives "abcd".
    /// </summary>
    private static string Recortar(string? texto, int max)
    {
        var valor = texto ?? "";
        return valor.Length <= max ? valor : valor[..max];
    }

    private async Task GuardarAcuseContabilidadAsync(RenglonCarga renglon, byte[] pdf, int empresaId, CancellationToken ct)
    {
        var datos = renglon.Datos;
        var folio = datos.Folio!.Trim();
        var estatus = datos.Estatus!.Value;
        var tipoAcuse = datos.TipoAcuse!.Value;
        var ahora = Ahora;

        // Un acuse de procesamiento manda sobre el estatus del envío.
        var envio = await _db.EnviosContabilidad.Include(x => x.Acuses)
            .FirstOrDefaultAsync(x => x.EmpresaId == empresaId && x.Folio == folio, ct);

        if (envio is null)
        {
            // The submission type is kept to its first character, or empty when none was read.
            var tipoEnvio = string.IsNullOrWhiteSpace(datos.TipoEnvio) ? "" : Recortar(datos.TipoEnvio!.Trim(), 1);

            envio = new EnvioContabilidad
            {
                EmpresaId = empresaId,
                Folio = folio,
                Ejercicio = datos.Ejercicio!.Value,
                Periodo = datos.Periodo!.Value,
                Motivo = Recortar(datos.Motivo, 60),
                TipoArchivo = datos.TipoArchivo!.Value,
                TipoEnvio = tipoEnvio,
                NombreArchivo = Recortar(datos.NombreArchivo, 120),
                FechaRecepcion = datos.Fecha!.Value,
                Estatus = estatus,
                Origen = OrigenLote.Subido,
                PrimeraVezUtc = ahora,
                ActualizadoUtc = ahora
            };

            _db.EnviosContabilidad.Add(envio);
        }
        else if (tipoAcuse == TipoAcuseContabilidad.Procesamiento &&
                 envio.Estatus == EstatusEnvioContabilidad.Recibido &&
                 estatus is EstatusEnvioContabilidad.Aceptado or EstatusEnvioContabilidad.Rechazado)
        {
            envio.Estatus = estatus;
            envio.EstatusTexto = null;
            envio.ActualizadoUtc = ahora;
        }

        // At most one receipt per kind is kept: a second one of the same kind overwrites the PDF,
        // size, status and time of the first.
        var acuseExistente = envio.Acuses.FirstOrDefault(a => a.Tipo == tipoAcuse);
        if (acuseExistente is null)
        {
            envio.Acuses.Add(new AcuseContabilidad
            {
                Tipo = tipoAcuse,
                EstatusAlBajar = estatus,
                PdfPorGuardar = pdf,
                TamanoBytes = pdf.Length,
                DescargadoUtc = ahora
            });
        }
        else
        {
            acuseExistente.PdfPorGuardar = pdf;
            acuseExistente.TamanoBytes = pdf.Length;
            acuseExistente.EstatusAlBajar = estatus;
            acuseExistente.DescargadoUtc = ahora;
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Read through the injected TimeProvider so current time can be controlled; every timestamp in
    /// one save step is taken from a single read.
    /// </summary>
    private DateTime Ahora => _reloj.GetUtcNow().UtcDateTime;

    /// <summary>Las fechas de Hacienda van en hora de México. Una fecha sin hora
    /// se toma a mediodía.</summary>
    private static DateTime FechaUtc(DateTime fecha)
    {
        // Midnight is taken as "no time", so a date read as 00:00 becomes 12:00 Mexico time before
        // conversion and stays on the same day in UTC.
        if (fecha.TimeOfDay == TimeSpan.Zero)
        {
            fecha = fecha.Date.AddHours(12);
        }

        // The kind is reset to Unspecified so the value is read as Mexico local time whatever kind
        // it arrived with.
        return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(fecha, DateTimeKind.Unspecified), HoraMexico.Zona);
    }

    private static string Descripcion(TipoDocumentoCargado tipo) => tipo switch
    {
        TipoDocumentoCargado.Constancia => "constancia de situación fiscal",
        TipoDocumentoCargado.OpinionSat => "opinión de cumplimiento del SAT",
        TipoDocumentoCargado.OpinionImss => "opinión de cumplimiento del IMSS",
        TipoDocumentoCargado.DeclaracionMensual => "declaración mensual",
        TipoDocumentoCargado.Diot => "DIOT",
        TipoDocumentoCargado.DeclaracionAnual => "declaración anual",
        _ => "acuse de contabilidad electrónica"
    };

    /// <summary>Si ya hay algo igual, el motivo por el que no se guarda; nulo si hay lugar.</summary>
    private async Task<string?> MotivoYaExisteAsync(RenglonCarga renglon, byte[]? pdf, CancellationToken ct)
    {
        var datos = renglon.Datos;
        // Null means "nothing blocks saving". Rows without a company or type, or without the
        // fields a check needs, return null here and are left to the other checks.
        if (renglon.EmpresaId is not { } empresaId || datos.Tipo is null)
        {
            return null;
        }

        var tipo = datos.Tipo.Value;

        if (tipo is TipoDocumentoCargado.DeclaracionMensual or TipoDocumentoCargado.Diot
            or TipoDocumentoCargado.DeclaracionAnual)
        {
            if (datos.NumeroOperacion is null || datos.DocumentoDeclaracion is null)
            {
                return null;
            }

            var familia = FamiliaDe(datos.Tipo);
            var numero = datos.NumeroOperacion.Trim();
            var doc = datos.DocumentoDeclaracion.Value;

            // A declaration may hold one document of each kind: the same kind for the same
            // company, family and operation number is a duplicate.
            var existe = await _db.DocumentosDeclaracion.AnyAsync(x =>
                x.TipoDocumento == doc &&
                x.DeclaracionSat.EmpresaId == empresaId &&
                x.DeclaracionSat.Familia == familia &&
                x.DeclaracionSat.NumeroOperacion == numero, ct);

            return !existe ? null
                : $"La declaración {numero} ya tiene su {(doc == TipoDocumentoDeclaracion.Acuse ? "acuse" : doc == TipoDocumentoDeclaracion.Pago ? "comprobante de pago" : "declaración")}.";
        }

        if (tipo == TipoDocumentoCargado.AcuseContabilidad)
        {
            if (string.IsNullOrWhiteSpace(datos.Folio) || datos.TipoAcuse is null || datos.Estatus is null)
            {
                return null;
            }

            var folio = datos.Folio.Trim();
            var tipoAcuse = datos.TipoAcuse.Value;

            // Both the stored receipt of this kind and the submission's current status are read
            // before deciding.
            var fila = await _db.AcusesContabilidad
                .Where(a => a.Tipo == tipoAcuse && a.Envio.EmpresaId == empresaId && a.Envio.Folio == folio)
                .Select(a => new { a.EstatusAlBajar })
                .FirstOrDefaultAsync(ct);

            var estatusEnvio = await _db.EnviosContabilidad
                .Where(e => e.EmpresaId == empresaId && e.Folio == folio)
                .Select(e => (EstatusEnvioContabilidad?)e.Estatus)
                .FirstOrDefaultAsync(ct);

            // Once a submission is final, another processing receipt is refused. Without a stored
            // one, a receipt is accepted only if it states the same final status; for example, an
            // Aceptado receipt for a Rechazado submission is refused.
            if (tipoAcuse == TipoAcuseContabilidad.Procesamiento &&
                estatusEnvio is EstatusEnvioContabilidad.Aceptado or EstatusEnvioContabilidad.Rechazado)
            {
                return fila is not null
                    ? $"El envío {folio} ya tiene su acuse de procesamiento."
                    : datos.Estatus.Value == estatusEnvio ? null
                    : $"El envío {folio} ya está {estatusEnvio.ToString()!.ToLowerInvariant()}; ese acuse dice otro estatus.";
            }

            if (fila is null)
            {
                return null;
            }

            // A reception receipt is never stored twice for the same submission.
            if (tipoAcuse == TipoAcuseContabilidad.Recepcion)
            {
                return $"El envío {folio} ya tiene su acuse de recepción.";
            }

            // A second processing receipt on a non-final submission is allowed only when
            // DebeBajarProcesamiento accepts the new status over the stored one.
            return EvaluadorContabilidadElectronica.DebeBajarProcesamiento(datos.Estatus!.Value, fila.EstatusAlBajar)
                ? null
                : $"El envío {folio} ya tiene su acuse de procesamiento con ese estatus.";
        }

        if (tipo == TipoDocumentoCargado.Constancia)
        {
            if (pdf is null)
            {
                return null;
            }

            // Tax-status records are compared by the SHA-256 fingerprint of the PDF, so only a
            // byte-identical file for the same company counts as repeated.
            var huella = ReglasPdfAlmacen.Huella(pdf);
            var repetida = await _db.ConstanciasFiscales.AnyAsync(c =>
                c.EmpresaId == empresaId && c.Archivo != null && c.Archivo.HuellaSha256 == huella, ct);

            return repetida ? "Esta constancia ya está guardada." : null;
        }

        if (tipo is not (TipoDocumentoCargado.OpinionSat or TipoDocumentoCargado.OpinionImss)
            || datos.Fecha is null || datos.Sentido is null)
        {
            return null;
        }

        // Opinions are grouped by the month of their UTC date, using the same midday rule as
        // saving.
        var fechaUtc = FechaUtc(datos.Fecha.Value);
        var mes = HoraMexico.ClaveMes(fechaUtc);
        var institucion = tipo == TipoDocumentoCargado.OpinionImss ? InstitucionOpinion.Imss : InstitucionOpinion.Sat;
        var sentido = datos.Sentido.Value;

        // An opinion is refused when the same company, institution, month and result already has
        // one dated at or after this one; an older stored one does not block it.
        var hayMasReciente = await _db.OpinionesCumplimiento.AnyAsync(o =>
            o.EmpresaId == empresaId && o.Institucion == institucion && o.Mes == mes &&
            o.Sentido == sentido && o.DescargadaUtc >= fechaUtc, ct);

        // The month key is printed as its quotient and remainder by 100, in four and two digits.
        return hayMasReciente ? $"Ya hay una opinión {sentido} de {mes / 100:0000}-{mes % 100:00} igual o más reciente." : null;
    }

    /// <summary>
    /// The outcome for the caller: whether the row was stored, plus the message to show.
    /// </summary>
    public sealed record ResultadoGuardado(bool Guardado, string Mensaje);
}
