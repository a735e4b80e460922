using DescargaXML.Core.Almacen;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Declaraciones;

/// <summary>
/// Descarga de las declaraciones del portal del SAT (mensuales, anuales y DIOT):
/// la consulta, la descarga de los PDF de la declaración, su acuse y, cuando está
/// pagada, del comprobante de pago. Los tres ya vienen en PDF, así que se guardan
/// tal cual.
/// </summary>
public class ServicioDeclaracionesPortal : IDocumentoPortalSat
{
    // Debe coincidir con la longitud de la columna.
    private const int MaxTipo = 50;
    /// <summary>
    /// Length limit for AvisoDocumentos. The notice is cut to it.
    /// </summary>
    private const int MaxAviso = 300;

    /// <summary>
    /// Time limit handed to the e.firma download for the whole attempt.
    /// </summary>
    private static readonly TimeSpan LimiteIntento = TimeSpan.FromMinutes(10);

    private readonly AppDbContext _db;
    private readonly IClientePortalSat _cliente;
    private readonly ServicioIntentosPortalSat _intentos;
    private readonly DocumentosAlmacen _documentos;

    public ServicioDeclaracionesPortal(AppDbContext db, IClientePortalSat cliente,
        ServicioIntentosPortalSat intentos, DocumentosAlmacen? documentos = null)
    {
        _db = db;
        _cliente = cliente;
        _intentos = intentos;
        _documentos = documentos ?? DocumentosAlmacen.SinAlmacen(db);
    }

    public virtual TipoDocumentoPortalSat Tipo => TipoDocumentoPortalSat.DeclaracionMensual;
    protected virtual FamiliaDeclaracion Familia => FamiliaDeclaracion.Mensual;

    /// <summary>Nombre de la entidad en los mensajes a quien mira la pantalla.</summary>
    private string Etiqueta => Familia switch
    {
        FamiliaDeclaracion.Diot => "DIOT",
        FamiliaDeclaracion.Anual => "Declaración anual",
        _ => "Declaraciones"
    };

    private bool EsAnual => Familia == FamiliaDeclaracion.Anual;

    public async Task EjecutarIntentoAsync(int intentoId, CancellationToken ct)
    {
        IntentoPortalSat? intento = await _intentos.CargarAsync(intentoId, ct);
        if (intento is null) return;
        Empresa empresa = intento.Empresa;

        // Monthly and DIOT need periods 1 to 12 with Desde no greater than Hasta. The annual needs
        // both at 0. Every family needs a year above zero.
        if (!intento.PeriodoDesde.HasValue || !intento.PeriodoHasta.HasValue
            || !EsAnual && (intento.PeriodoDesde < 1 || intento.PeriodoHasta > 12
                || intento.PeriodoDesde > intento.PeriodoHasta)
            || EsAnual && (intento.PeriodoDesde != 0 || intento.PeriodoHasta != 0)
            || !intento.Ejercicio.HasValue || intento.Ejercicio <= 0)
        {
            intento.Estado = EstadoIntentoPortalSat.Fallido;
            intento.PasoFallido = 0;
            intento.Mensaje = "Intento sin periodos";
            _intentos.RegistrarResultado(intento, _intentos.Ahora, false,
                "Declaraciones falló en el paso 0: Intento sin periodos");
            await _db.SaveChangesAsync(ct);
            return;
        }

        int ejercicio = intento.Ejercicio.Value;
        int periodoInicial = intento.PeriodoDesde.Value;
        int periodoFinal = intento.PeriodoHasta.Value;

        // La DIOT sólo se consulta en los periodos que cubre la nueva plataforma.
        if (Familia == FamiliaDeclaracion.Diot && !EvaluadorDeclaraciones.EnCoberturaDiot(ejercicio, periodoInicial))
        {
            intento.Estado = EstadoIntentoPortalSat.Fallido;
            intento.PasoFallido = 0;
            intento.Mensaje = "Fuera de la cobertura de la nueva DIOT";
            _intentos.RegistrarResultado(intento, _intentos.Ahora, false,
                $"{Etiqueta} falló en el paso 0: {intento.Mensaje}");
            await _db.SaveChangesAsync(ct);
            return;
        }
        // Marked in progress only after the checks pass, so a rejected attempt goes straight to
        // Fallido.
        await _intentos.MarcarEnProcesoAsync(intento, ct);

        // La anual abarca desde el ejercicio inicial pedido hasta el de la búsqueda.
        List<int> ejercicios = EsAnual && intento.EjercicioDesde is > 0
                               && intento.EjercicioDesde < ejercicio
            ? Enumerable.Range(intento.EjercicioDesde.Value,
                ejercicio - intento.EjercicioDesde.Value + 1).ToList()
            : [ejercicio];
        // Las declaraciones ya guardadas de los ejercicios de esta búsqueda, con
        // los documentos que ya tienen.
        var guardadas = await _db.DeclaracionesSat
            .Where(d => d.EmpresaId == empresa.Id
                        && d.Familia == Familia
                        && ejercicios.Contains(d.Ejercicio))
            .Select(d => new
            {
                d.NumeroOperacion,
                Declaracion = d.Documentos.Any(x => x.TipoDocumento == TipoDocumentoDeclaracion.Declaracion),
                Acuse = d.Documentos.Any(x => x.TipoDocumento == TipoDocumentoDeclaracion.Acuse),
                Pago = d.Documentos.Any(x => x.TipoDocumento == TipoDocumentoDeclaracion.Pago)
            })
            .ToListAsync(ct);
        // Una declaración sin su PDF o sin su acuse se vuelve a pedir para
        // completarla; una con los dos no se vuelve a pedir.
        var conTodos = guardadas.Where(g => g.Declaracion && g.Acuse)
            .Select(g => g.NumeroOperacion).ToHashSet();
        // For the DIOT this set is built but replaced by an empty one in the query.
        var conPago = guardadas.Where(g => g.Pago)
            .Select(g => g.NumeroOperacion).ToHashSet();

        // For example, periods 3 to 5 give the list 3, 4, 5.
        ConsultaDeclaraciones consulta = new(Familia, ejercicio,
            Enumerable.Range(periodoInicial, periodoFinal - periodoInicial + 1).ToList(),
            conTodos,
            // Las que ya tienen su comprobante de pago; la DIOT no lo pide.
            Familia == FamiliaDeclaracion.Diot
                ? []
                : new HashSet<string>(conPago),
            // En la anual, si la empresa es persona moral (RFC de 12 posiciones).
            EsAnual ? empresa.Rfc.Trim().Length == 12 : true,
            EsAnual ? ejercicios : null);

        ResultadoDeclaraciones r = await _intentos.DescargarConEfirmaAsync(intento,
            LimiteIntento,
            (credenciales, token) => _cliente.ConsultarDeclaracionesAsync(
                credenciales, empresa.Rfc, consulta, token),
            (paso, mensaje) => ResultadoDeclaraciones.Fallo(paso, mensaje), ct);

        DateTime ahora = _intentos.Ahora;
        (int nuevas, int pagadas, int sinPdf) = await GuardarAsync(
            empresa.Id, ejercicio, r.Declaraciones, ahora, CancellationToken.None);
        if (r.Exito)
        {
            intento.Estado = EstadoIntentoPortalSat.Exitoso;
            intento.PasoFallido = null;
            // A null message on success clears any message left by an earlier attempt.
            intento.Mensaje = sinPdf > 0 ? $"Consultada; el SAT no generó {sinPdf} PDF" : null;
            string mensaje = EsAnual
                ? $"Declaración anual {ejercicio}: {nuevas} nuevas, {pagadas} pagadas"
                    + (sinPdf > 0 ? $", el SAT no generó {sinPdf} PDF" : "")
                : Familia == FamiliaDeclaracion.Diot
                    ? $"DIOT {ejercicio} {periodoInicial}-{periodoFinal}: {nuevas} nuevas"
                    : $"Declaraciones {ejercicio} {periodoInicial}-{periodoFinal}: {nuevas} nuevas, {pagadas} pagadas";
            _intentos.RegistrarResultado(intento, ahora, true,
                ServicioIntentosPortalSat.ConCierre(mensaje, r.CierreSesion));
        }
        else
        {
            intento.Estado = EstadoIntentoPortalSat.Fallido;
            // Falls back to step 0 when the result reports no step.
            intento.PasoFallido = r.PasoFallido.GetValueOrDefault();
            intento.Mensaje = ServicioIntentosPortalSat.Recortar(r.Mensaje);
            _intentos.RegistrarResultado(intento, ahora, false,
                ServicioIntentosPortalSat.ConCierre(
                    $"{Etiqueta} {ejercicio} {periodoInicial}-{periodoFinal} falló en el paso " +
                    $"{intento.PasoFallido}: {intento.Mensaje} ({nuevas} nuevas" +
                    $"{(Familia == FamiliaDeclaracion.Diot ? "" : $", {pagadas} pagadas")} antes del fallo)",
                    r.CierreSesion));
        }
        // Uses CancellationToken.None so the outcome and the stored declarations are saved even
        // when the attempt was cancelled.
        await _db.SaveChangesAsync(CancellationToken.None);
    }

    /// <summary>
    /// Guarda lo descargado: una declaración nueva con su acuse y, cuando está
    /// pagada, su comprobante de pago; una que ya estaba marcada como no pagada y
    /// que ahora trae el pago pasa a marcarse como pagada con el documento.
    /// No se toca el envío a Contalink.
    /// </summary>
    private async Task<(int Nuevas, int Pagadas, int SinPdf)> GuardarAsync(
        int empresaId, int ejercicio, IReadOnlyList<DeclaracionLeida> leidas,
        DateTime ahora, CancellationToken ct)
    {
        // With nothing read, no query runs and all counts are zero.
        if (leidas.Count == 0) return (0, 0, 0);

        // Las ya guardadas del lote, para saber cuáles declaraciones son nuevas y
        // cuáles sólo necesitan el documento que les faltaba o el pago.
        List<string> numeros = [.. leidas.Select(l => l.Fila.NumeroOperacion).Distinct()];
        List<DeclaracionSat> guardadas = await _db.DeclaracionesSat
            .Include(d => d.Documentos)
            .Where(d => d.EmpresaId == empresaId && d.Familia == Familia
                && numeros.Contains(d.NumeroOperacion))
            .ToListAsync(ct);
        // ToDictionary throws on a repeated key, so this needs at most one stored row per
        // operation number for each company and family.
        var porNumero = guardadas.ToDictionary(d => d.NumeroOperacion);

        int nuevas = 0, pagadas = 0, sinPdf = 0;
        foreach (DeclaracionLeida l in leidas)
        {
            // Counts every row read as paid, including ones already stored. The DIOT message
            // leaves this count out.
            if (l.Pagada) pagadas++;
            // The annual query can span several years, so the row's own year wins over the search
            // year.
            int e = l.Ejercicio ?? ejercicio;
            byte[]? pagoPdf = ValidadorPdf.Normalizar(l.PdfPago);
            if (Familia == FamiliaDeclaracion.Diot)
            {
                if (GuardarDiot(l, porNumero, empresaId, e, ahora)) nuevas++;
                continue;
            }
            if (porNumero.TryGetValue(l.Fila.NumeroOperacion, out DeclaracionSat? existente))
            {
                // Sólo se completa lo que faltaba; lo que ya está guardado no se
                // reescribe.
                bool cambio = false;
                // AgregarDocumento ignores a null PDF or a type that is already present, so stored
                // documents are never replaced.
                if (AgregarDocumento(existente, TipoDocumentoDeclaracion.Declaracion,
                        ValidadorPdf.Normalizar(l.PdfDeclaracion), ahora))
                    cambio = true;
                byte[]? acusePdf = ValidadorPdf.Normalizar(l.PdfAcuse);
                decimal? importeAcuse = null;
                bool acuseNuevo = false;
                if (acusePdf is not null && AgregarDocumento(existente,
                        TipoDocumentoDeclaracion.Acuse, acusePdf, ahora))
                {
                    cambio = true;
                    acuseNuevo = true;
                    // El acuse acaba de aparecer: el importe a pagar se lee de él.
                    importeAcuse = LeerImporte(acusePdf);
                    if (importeAcuse.HasValue)
                        existente.ImporteACargo = importeAcuse.Value;
                }
                if (l.Pagada)
                {
                    if (existente.EstadoPago != EstadoPagoDeclaracion.Pagado)
                    {
                        existente.EstadoPago = EstadoPagoDeclaracion.Pagado;
                        cambio = true;
                    }
                    if (pagoPdf is not null && AgregarDocumento(existente,
                            TipoDocumentoDeclaracion.Pago, pagoPdf, ahora))
                        cambio = true;
                }
                else if (existente.EstadoPago != EstadoPagoDeclaracion.Pagado)
                {
                    // Sin pago: el importe se lee del acuse guardado y el estado se
                    // recalcula con él; si el acuse no se pudo leer, queda como está.
                    DocumentoDeclaracion? documento = existente.Documentos
                        .FirstOrDefault(d => d.TipoDocumento == TipoDocumentoDeclaracion.Acuse);
                    ResultadoLectura? pdfDelAcuse = documento is null || acuseNuevo
                        ? null
                        : await _documentos.LeerAsync(documento.ArchivoId, ct);
                    // True when the acuse just arrived, there is no stored acuse (null) or it was
                    // read fine. Only a failed read leaves the state untouched.
                    if (acuseNuevo || pdfDelAcuse?.Ok != false)
                    {
                        // With no stored acuse the amount counts as unreadable, so a capture line
                        // alone can turn a zero-amount declaration into NoPagado.
                        decimal? importe = acuseNuevo ? importeAcuse
                            : pdfDelAcuse is null ? null : LeerImporte(pdfDelAcuse.Contenido);
                        if (importe.HasValue && importe.Value != existente.ImporteACargo)
                        {
                            existente.ImporteACargo = importe.Value;
                            cambio = true;
                        }
                        EstadoPagoDeclaracion estado = EstadoSinPagar(
                            existente.ImporteACargo, !importe.HasValue, existente.LineaCaptura);
                        if (estado != existente.EstadoPago)
                        {
                            existente.EstadoPago = estado;
                            cambio = true;
                        }
                    }
                }
                if (EsAnual)
                {
                    // The missing-PDF notice is only kept for the annual family.
                    if (ActualizarAviso(existente, l, out int faltanActual))
                        cambio = true;
                    sinPdf += faltanActual;
                }
                if (cambio) existente.ActualizadaUtc = ahora;
            }
            else
            {
                byte[]? acusePdf = ValidadorPdf.Normalizar(l.PdfAcuse);
                // Se lee el importe a pagar de su acuse; una lectura fallida no
                // debe tumbar la descarga (se queda en cero).
                decimal? importeApagar = acusePdf is null ? null : LeerImporte(acusePdf);
                // An unreadable acuse stores 0, but EstadoSinPagar still gets the unreadable flag,
                // so the capture line decides the state.
                decimal importe = importeApagar ?? 0;
                DeclaracionSat d = new()
                {
                    EmpresaId = empresaId,
                    Familia = Familia,
                    Ejercicio = e,
                    Periodo = l.Periodo,
                    NumeroOperacion = l.Fila.NumeroOperacion,
                    TipoDeclaracion = TextoTipo(l.Fila),
                    FechaPresentacion = l.Fila.FechaPresentacion,
                    LineaCaptura = l.Fila.LineaCaptura,
                    ImporteACargo = importe,
                    EstadoPago = l.Pagada
                        ? EstadoPagoDeclaracion.Pagado
                        : EstadoSinPagar(importe, importeApagar is null, l.Fila.LineaCaptura),
                    PrimeraVezUtc = ahora,
                    ActualizadaUtc = ahora
                };
                AgregarDocumento(d, TipoDocumentoDeclaracion.Declaracion,
                    ValidadorPdf.Normalizar(l.PdfDeclaracion), ahora);
                AgregarDocumento(d, TipoDocumentoDeclaracion.Acuse, acusePdf, ahora);
                AgregarDocumento(d, TipoDocumentoDeclaracion.Pago, pagoPdf, ahora);
                if (EsAnual)
                {
                    ActualizarAviso(d, l, out int faltan);
                    sinPdf += faltan;
                }
                _db.DeclaracionesSat.Add(d);
                // Registered right away so a repeated operation number later in the same batch
                // completes this entity instead of adding a second one.
                porNumero[d.NumeroOperacion] = d;
                nuevas++;
            }
        }
        return (nuevas, pagadas, sinPdf);
    }

    /// <summary>
    /// ¿La declaración ya tiene todos sus documentos? La declaración y el acuse y,
    /// cuando está pagada, también el comprobante de pago.
    /// </summary>
    internal static bool TieneTodosLosDocumentos(DeclaracionSat d)
    {
        // An unpaid declaration is complete with just the declaración and the acuse.
        return d.Documentos.Any(x => x.TipoDocumento == TipoDocumentoDeclaracion.Declaracion)
               && d.Documentos.Any(x => x.TipoDocumento == TipoDocumentoDeclaracion.Acuse)
               && (d.EstadoPago != EstadoPagoDeclaracion.Pagado
                   || d.Documentos.Any(x => x.TipoDocumento == TipoDocumentoDeclaracion.Pago));
    }

    /// <summary>
    /// Recalcula el aviso de los PDF que el SAT no generó, con los mensajes del
    /// SAT de la fila.
    /// </summary>
    /// <returns>Si el aviso cambió.</returns>
    private static bool ActualizarAviso(DeclaracionSat d, DeclaracionLeida l, out int faltan)
    {
        var faltantes = new List<(string Nombre, string Mensaje)>();
        void Evaluar(TipoDocumentoDeclaracion tipo, string nombre, string? mensaje)
        {
            if (d.Documentos.Any(x => x.TipoDocumento == tipo))
                return;
            if (!string.IsNullOrWhiteSpace(mensaje))
                faltantes.Add((nombre, mensaje.Trim()));
        }
        Evaluar(TipoDocumentoDeclaracion.Declaracion, "de la declaración", l.MensajeSatDeclaracion);
        Evaluar(TipoDocumentoDeclaracion.Acuse, "del acuse", l.MensajeSatAcuse);
        // El pago sólo se espera cuando la declaración está pagada.
        if (l.Pagada || d.EstadoPago == EstadoPagoDeclaracion.Pagado)
            Evaluar(TipoDocumentoDeclaracion.Pago, "del pago", l.MensajeSatPago);

        faltan = faltantes.Count;
        string? aviso = null;
        if (faltantes.Count > 0)
        {
            // For example, three missing give "de la declaración, del acuse y del pago". Only the
            // first one's SAT message is appended.
            string lista = faltantes.Count == 1
                ? faltantes[0].Nombre
                : string.Join(", ", faltantes.Take(faltantes.Count - 1).Select(f => f.Nombre))
                  + " y " + faltantes[^1].Nombre;
            aviso = $"El SAT no generó el PDF {lista} ({d.FechaPresentacion:dd/MM/yyyy}): " +
                    faltantes[0].Mensaje;
            // Cut to MaxAviso so the value fits the column.
            if (aviso.Length > MaxAviso) aviso = aviso[..MaxAviso];
        }
        // When nothing is missing the notice becomes null, which clears an old notice. Returns
        // false when it is unchanged.
        if (aviso == d.AvisoDocumentos) return false;
        d.AvisoDocumentos = aviso;
        return true;
    }

    /// <summary>
    /// Guarda una DIOT: se identifica por su número de operación, y una ya
    /// guardada sólo recibe los documentos que le faltaban y su estatus del SAT.
    /// </summary>
    /// <returns>Si es una DIOT nueva.</returns>
    private bool GuardarDiot(DeclaracionLeida l, Dictionary<string, DeclaracionSat> porNumero,
        int empresaId, int ejercicio, DateTime ahora)
    {
        // In the DIOT, the PDF read as the declaración is stored as Declaracion and the one read
        // as acuse is stored as Acuse. No payment document is kept.
        byte[]? acuse = ValidadorPdf.Normalizar(l.PdfDeclaracion);
        byte[]? red = ValidadorPdf.Normalizar(l.PdfAcuse);
        string? estatus = RecortarEstatus(l.Fila.EstatusSat);
        if (porNumero.TryGetValue(l.Fila.NumeroOperacion, out DeclaracionSat? existente))
        {
            bool cambio = AgregarDocumento(existente,
                TipoDocumentoDeclaracion.Declaracion, acuse, ahora);
            if (AgregarDocumento(existente, TipoDocumentoDeclaracion.Acuse, red, ahora))
                cambio = true;
            // A null status from the portal never erases a stored one.
            if (estatus is not null && estatus != existente.EstatusSat)
            {
                existente.EstatusSat = estatus;
                cambio = true;
            }
            if (cambio) existente.ActualizadaUtc = ahora;
            return false;
        }
        DeclaracionSat nueva = new()
        {
            EmpresaId = empresaId,
            Familia = Familia,
            Ejercicio = ejercicio,
            Periodo = l.Periodo,
            NumeroOperacion = l.Fila.NumeroOperacion,
            TipoDeclaracion = TextoTipo(l.Fila),
            FechaPresentacion = l.Fila.FechaPresentacion,
            LineaCaptura = l.Fila.LineaCaptura,
            ImporteACargo = 0,
            EstadoPago = EstadoPagoDeclaracion.NoAplica,
            EstatusSat = estatus,
            PrimeraVezUtc = ahora,
            ActualizadaUtc = ahora
        };
        AgregarDocumento(nueva, TipoDocumentoDeclaracion.Declaracion, acuse, ahora);
        AgregarDocumento(nueva, TipoDocumentoDeclaracion.Acuse, red, ahora);
        _db.DeclaracionesSat.Add(nueva);
        porNumero[nueva.NumeroOperacion] = nueva;
        return true;
    }

    /// <summary>El estatus del SAT se recorta a 30 caracteres: el campo no puede
    /// recibir más y fallaría el guardado entero.</summary>
    internal static string? RecortarEstatus(string? estatus)
        => estatus is { Length: > 30 } ? estatus[..30] : estatus;

    /// <summary>El importe a pagar del acuse; una lectura fallida no tumba la
    /// descarga (se devuelve <c>null</c> y el importe queda en cero).</summary>
    private static decimal? LeerImporte(byte[] pdfAcuse)
    {
        // Any exception gives null, so one bad acuse does not abort the batch.
        try { return LectorAcuseDeclaracion.ImporteTotalAPagar(pdfAcuse); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Estado de una declaración que no trae pago: en cero o negativo no hay pago
    /// que descargar (a favor, solicitud de devolución o en ceros, por ejemplo);
    /// sólo es un pendiente cuando el importe real es mayor a cero. Un importe
    /// ilegible con línea de captura también es pendiente.
    /// </summary>
    internal static EstadoPagoDeclaracion EstadoSinPagar(
        decimal importe, bool importeIlegible, string? lineaCaptura)
    {
        // For example, 0 with a readable acuse gives NoAplica; 0 with an unreadable acuse and a
        // capture line gives NoPagado; 0 unreadable without a line gives NoAplica; 1500 always
        // gives NoPagado.
        if (importe <= 0 && (!importeIlegible || string.IsNullOrWhiteSpace(lineaCaptura)))
            return EstadoPagoDeclaracion.NoAplica;
        return EstadoPagoDeclaracion.NoPagado;
    }

    private static string TextoTipo(FilaConsultaDeclaracion fila)
    {
        string tipo = string.IsNullOrWhiteSpace(fila.TipoComplementaria)
            ? fila.TipoDeclaracion
            : $"{fila.TipoDeclaracion} ({fila.TipoComplementaria})";
        // For example, a 60-character type plus complement is cut to its first 50.
        return tipo.Length <= MaxTipo ? tipo : tipo[..MaxTipo];
    }

    private static bool AgregarDocumento(
        DeclaracionSat declaracion, TipoDocumentoDeclaracion tipo, byte[]? pdf, DateTime ahora)
    {
        if (pdf is null || declaracion.Documentos.Any(d => d.TipoDocumento == tipo))
            return false;
        declaracion.Documentos.Add(new DocumentoDeclaracion
        {
            TipoDocumento = tipo,
            PdfPorGuardar = pdf,
            TamanoBytes = pdf.Length,
            DescargadoUtc = ahora
        });
        return true;
    }
}
