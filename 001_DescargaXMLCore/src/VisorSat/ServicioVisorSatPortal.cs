using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.VisorSat;

/// <summary>
/// El Visor SAT como documento del portal: consulta los dos años móviles —el actual y el
/// inmediato anterior— y guarda lo que el SAT da: las facturas por combinación y la nómina anual
/// con su detalle mensual.
/// </summary>
/// <remarks>
/// Las facturas se guardan en bloque por (ejercicio, sentido, tipo) tras un borrado previo, así que
/// repetir el intento se queda con lo último del SAT. Los errores entre combinaciones no tiran el
/// intento completo. La nómina depende de los roles del SAT: si no es patrón se marca como no
/// aplica; si es patrón, cada ejercicio sigue su propia suerte, y si una respuesta sale rota se
/// marca ilegible sin borrar lo de antes.
/// </remarks>
public sealed class ServicioVisorSatPortal : IDocumentoPortalSat
{
    private readonly AppDbContext _db;
    private readonly IClientePortalSat _cliente;
    private readonly ServicioIntentosPortalSat _intentos;

    /// <summary>
    /// Guardia del intento completo: la descarga de todas las combinaciones y de la nómina de
    /// los dos ejercicios.
    /// </summary>
    private static readonly TimeSpan LimiteIntento = TimeSpan.FromMinutes(8);

    /// <summary>Aviso del intento cuando los roles del SAT no se pudieron clasificar.</summary>
    public const string AvisoRolesIlegibles = "No se leyeron los roles del SAT; no se consultó la nómina.";

    public ServicioVisorSatPortal(
        AppDbContext db,
        IClientePortalSat cliente,
        ServicioIntentosPortalSat intentos)
    {
        _db = db;
        _cliente = cliente;
        _intentos = intentos;
    }

    public TipoDocumentoPortalSat Tipo => TipoDocumentoPortalSat.VisorSat;

    /// <inheritdoc />
    public async Task EjecutarIntentoAsync(int intentoId, CancellationToken ct)
    {
        var intento = await _intentos.CargarAsync(intentoId, ct);
        if (intento == null) return;

        var empresa = intento.Empresa;
        await _intentos.MarcarEnProcesoAsync(intento, ct);

        // The year comes from Mexican local time, not UTC, so the boundary between years follows
        // local midnight.
        var anioActual = HoraMexico.DesdeUtc(_intentos.Ahora).Year;
        // El año actual y el inmediato anterior: lo del resto ya no cambia.
        var ejercicios = new[] { anioActual, anioActual - 1 };
        var consulta = new ConsultaVisor(ejercicios);
        var etiqueta = $"Visor SAT {anioActual - 1}-{anioActual}";

        // La descarga con límite, guardia y cierre de sesión.
        var resultado = await _intentos.DescargarConEfirmaAsync(intento, LimiteIntento,
            (credenciales, token) => _cliente.ConsultarVisorAsync(credenciales, empresa.Rfc, consulta, token),
            (paso, mensaje) => ResultadoVisor.Fallo(paso, mensaje, null), ct);

        // Taken after the download, so every stored row and the attempt share one timestamp.
        var ahora = _intentos.Ahora;

        // El fallo bloqueante sale antes de borrar o guardar nada: guardar valores vacíos y
        // marcarlos vigentes sería inventar cero facturas de un ejercicio.
        if (!resultado.Exito)
        {
            intento.Estado = EstadoIntentoPortalSat.Fallido;
            // A failure without a step is recorded as step 0.
            intento.PasoFallido = resultado.PasoFallido ?? 0;
            intento.Mensaje = ServicioIntentosPortalSat.Recortar(resultado.Mensaje);
            var resumenFallo = $"{etiqueta} falló en el paso {intento.PasoFallido}: {intento.Mensaje}";
            _intentos.RegistrarResultado(intento, ahora, false,
                ServicioIntentosPortalSat.ConCierre(resumenFallo, resultado.CierreSesion));
            // CancellationToken.None here lets the failure be recorded even if the caller's token
            // was cancelled during the download.
            await _db.SaveChangesAsync(CancellationToken.None);
            return;
        }

        // Storage uses CancellationToken.None. Once the download succeeded, a cancellation does
        // not leave a year half replaced or the attempt unrecorded.
        var guardado = await GuardarAsync(empresa.Id, ejercicios, resultado, ahora, CancellationToken.None);

        // El aviso junta el mensaje propio de la descarga con lo que no se guardó.
        var avisos = new List<string>();
        if (!string.IsNullOrWhiteSpace(resultado.Mensaje)) avisos.Add(resultado.Mensaje.Trim());
        // The prefix is added only when the text does not already start with it, ignoring case.
        if (!string.IsNullOrWhiteSpace(resultado.FalloFacturas))
            avisos.Add(ConPrefijo("facturas: ", resultado.FalloFacturas.Trim()));
        if (!string.IsNullOrWhiteSpace(resultado.FalloNomina))
            avisos.Add(ConPrefijo("nómina: ", resultado.FalloNomina.Trim()));
        avisos.AddRange(guardado.Avisos);
        // Example: download message "x" and invoice failure "y" give "x; facturas: y". With no
        // parts it is null, and the summary carries no warning.
        var aviso = avisos.Count == 0 ? null : string.Join("; ", avisos);

        // Una función caída o una respuesta ilegible cuentan como falla parcial.
        var fallaParcial = !string.IsNullOrWhiteSpace(resultado.FalloFacturas)
            || !string.IsNullOrWhiteSpace(resultado.FalloNomina);

        // Un intento que solo se topó con fallas y no guardó nada no fue un éxito:
        // el paso 5 lleva el mensaje.
        if (!guardado.AlgoGuardado && (fallaParcial || guardado.HuboIlegible))
        {
            intento.Estado = EstadoIntentoPortalSat.Fallido;
            intento.PasoFallido = 5;
            intento.Mensaje = ServicioIntentosPortalSat.Recortar(aviso ?? "No se pudo leer nada del Visor SAT.");
            var resumenIlegible =
                ServicioIntentosPortalSat.ConCierre($"{etiqueta} falló en el paso 5: {intento.Mensaje}",
                    resultado.CierreSesion);
            _intentos.RegistrarResultado(intento, ahora, false, resumenIlegible);
            await _db.SaveChangesAsync(CancellationToken.None);
            return;
        }

        intento.Estado = EstadoIntentoPortalSat.Exitoso;
        intento.PasoFallido = null;
        intento.Mensaje = ServicioIntentosPortalSat.Recortar(aviso);

        var resumen = $"{etiqueta}: {guardado.FilasFacturas} filas de facturas, " +
                      $"{guardado.MesesNomina} meses de nómina";
        // Months stay at zero when payroll does not apply, so this note explains the zero.
        if (guardado.NominaNoAplica) resumen += ". Nómina no aplica";
        var descripcion = ServicioIntentosPortalSat.ConCierre(aviso is null ? resumen : resumen + ". Aviso: " + aviso,
            resultado.CierreSesion);

        _intentos.RegistrarResultado(intento, ahora, true, descripcion);
        await _db.SaveChangesAsync(CancellationToken.None);
    }

    private sealed record Guardado(int FilasFacturas, int MesesNomina, bool NominaNoAplica, bool AlgoGuardado,
        List<string> Avisos, bool HuboIlegible);

    private async Task<Guardado> GuardarAsync(int empresaId, int[] ejercicios, ResultadoVisor r, DateTime ahora,
        CancellationToken ct)
    {
        var avisos = new List<string>();
        var huboIlegible = false;       // respuestas del SAT que no se pudieron leer
        var filas = 0;
        var algoGuardado = false;

        // Facturas: por cada ejercicio, las combinaciones válidas se borran y rellenan juntas.
        foreach (var grupo in r.Facturas.GroupBy(f => f.Ejercicio).OrderBy(g => g.Key))
        {
            var nuevas = new List<VisorFactura>();
            // Aunque la respuesta de una combinación venga vacía, esa consulta sí se hizo:
            // registrarla borra las filas que tenía del intento anterior.
            var combinaciones = new HashSet<(SentidoVisor Sentido, string Tipo)>();
            foreach (var resp in grupo)
            {
                ConsultaFacturasLeida leida;
                try
                {
                    leida = LectorVisorFacturas.Leer(resp.Json);
                }
                catch (FormatException)
                {
                    huboIlegible = true;
                    avisos.Add($"facturas {resp.Ejercicio} {resp.Sentido} {resp.TipoComprobante}: respuesta ilegible");
                    continue; // las demás combinaciones se guardan aparte
                }

                // Solo las filas del sentido y el ejercicio consultados.
                var filasCombinacion = FilasDeLaCombinacion(resp, leida, out var problemaCombinacion);
                if (problemaCombinacion != null)
                {
                    huboIlegible = true;
                    avisos.Add(problemaCombinacion);
                }
                if (filasCombinacion == null)
                    continue; // respuesta rota o de otro ejercicio: lo de antes queda vigente

                // A combination is registered only after it parsed and matched its direction and
                // year. Only registered combinations get their old rows deleted, so a broken or
                // other-year response keeps what was stored before.
                combinaciones.Add((resp.Sentido, resp.TipoComprobante));

                nuevas.AddRange(filasCombinacion.Select(f => NuevaFactura(empresaId, resp, leida, f, ahora)));
            }

            // With no registered combination for a year, nothing is deleted or written, and that
            // year neither adds rows nor counts as saved.
            if (combinaciones.Count > 0)
            {
                // Los errores del guardado de un ejercicio no tiran los demás, y se descartan los
                // cambios pendientes para que un guardado posterior no los arrastre.
                try
                {
                    await ReemplazarFacturasAsync(empresaId, grupo.Key, combinaciones, nuevas, ct);
                }
                catch (DbUpdateException ex)
                {
                    // Detaching prevents the rows from the failed year from being resent by the
                    // next save on this context.
                    Descartar();
                    huboIlegible = true;
                    avisos.Add($"facturas {grupo.Key}: no se pudieron guardar ({PrimeraLinea(ex.InnerException?.Message ?? ex.Message)})");
                    continue;
                }
                // Only committed rows are counted. A year whose save failed adds nothing.
                filas += nuevas.Count;
                algoGuardado = true;
            }
        }

        var meses = 0;
        var noAplica = false;

        // Nómina. Los roles se leen aparte de las facturas. Una respuesta que no se entendió no se
        // da por leída, y las que sí se leyeron se guardan con independencia de las demás.
        var roles = LectorVisorFacturas.ClasificarRoles(r.JsonRfcAmpliado);
        // An empty roles response classifies as unreadable but is not flagged here. In that case
        // payroll is skipped with no warning. Only a non-empty unreadable response marks the
        // attempt.
        if (roles == RolesVisor.Ilegible && !string.IsNullOrWhiteSpace(r.JsonRfcAmpliado))
        {
            huboIlegible = true;
            // The download's own message is already in the warning list, so the roles warning is
            // added only when that message does not already contain it.
            if (r.Mensaje == null || !r.Mensaje.Contains(AvisoRolesIlegibles, StringComparison.Ordinal))
                avisos.Add(AvisoRolesIlegibles);
        }
        else if (roles == RolesVisor.SinPatron)
        {
            try
            {
                // Each year commits in its own transaction. If a later year fails, the earlier
                // year stays marked, but noAplica and algoGuardado stay false.
                foreach (var ejercicio in ejercicios)
                    await MarcarNominaNoAplicaAsync(empresaId, ejercicio, ahora, ct);
                noAplica = true;
                algoGuardado = true;
            }
            catch (DbUpdateException ex)
            {
                Descartar();
                huboIlegible = true;
                avisos.Add("nómina: no se pudo marcar como no aplica (" + PrimeraLinea(ex.InnerException?.Message ?? ex.Message) + ")");
            }
        }
        else if (roles == RolesVisor.Patron)
        {
            foreach (var n in r.Nomina.OrderBy(x => x.Ejercicio))
            {
                var acumulado = LectorVisorNomina.LeerAcumulado(n.HtmlAcumulado);
                // A failed check skips the year before any transaction starts, so the stored
                // annual row and months stay as they were.
                if (!AcumuladoLegible(n.HtmlAcumulado, acumulado))
                {
                    huboIlegible = true;
                    avisos.Add($"nómina {n.Ejercicio}: acumulado ilegible");
                    continue;
                }

                IReadOnlyList<MesNominaLeido>? detalle = null;
                // A null monthly detail saves the annual totals and leaves the stored months
                // untouched. An empty parse does the same but adds a warning.
                if (n.HtmlDetalleMensual != null)
                {
                    var leida = LectorVisorNomina.LeerDetalleMensual(n.HtmlDetalleMensual);
                    if (leida.Count > 0) detalle = leida;
                    else
                    {
                        huboIlegible = true;
                        avisos.Add($"nómina {n.Ejercicio}: detalle mensual ilegible");
                    }
                }

                try
                {
                    await GuardarNominaAsync(empresaId, n, acumulado, detalle, ahora, ct);
                }
                catch (DbUpdateException ex)
                {
                    Descartar();
                    huboIlegible = true;
                    avisos.Add($"nómina {n.Ejercicio}: no se pudo guardar ({PrimeraLinea(ex.InnerException?.Message ?? ex.Message)})");
                    continue;
                }

                // Counts only months actually written. A year saved without detail adds zero
                // months but still counts as saved.
                meses += detalle?.Count ?? 0;
                algoGuardado = true;
            }
        }

        return new Guardado(filas, meses, noAplica, algoGuardado, avisos, huboIlegible);
    }

    private static VisorFactura NuevaFactura(int empresaId, RespuestaFacturasVisor resp,
        ConsultaFacturasLeida leida, FilaVisorFactura f, DateTime ahora)
        => new()
        {
            EmpresaId = empresaId,
            Ejercicio = f.Ejercicio,
            Sentido = resp.Sentido,
            TipoComprobante = resp.TipoComprobante,
            RegimenFiscal = f.RegimenFiscal,
            MetodoPago = f.MetodoPago,
            GrupoFormaPago = f.GrupoFormaPago,
            GrupoUso = f.GrupoUso,
            MarcaPodebi = f.MarcaPodebi,
            MarcaDecreto = f.MarcaDecreto,
            Mes = f.Mes,
            CfdiVigentes = f.CfdiVigentes,
            CfdiCancelados = f.CfdiCancelados,
            SubTotal = f.SubTotal,
            Descuento = f.Descuento,
            SubTotalNeto = f.SubTotalNeto,
            Total = f.Total,
            RetIsr = f.RetIsr,
            RetIva = f.RetIva,
            RetIeps = f.RetIeps,
            TrasIva = f.TrasIva,
            TrasIvaTasa08 = f.TrasIvaTasa08,
            TrasIvaTasa16 = f.TrasIvaTasa16,
            TrasIeps = f.TrasIeps,
            BaseIva08 = f.BaseIva08,
            BaseIva16 = f.BaseIva16,
            BaseIva0 = f.BaseIva0,
            IvaExento = f.IvaExento,
            IvaNoObjeto = f.IvaNoObjeto,
            BaseIeps = f.BaseIeps,
            ImportePagado = f.ImportePagado,
            BaseIvaPodebi = f.BaseIvaPodebi,
            BaseIvaDecreto = f.BaseIvaDecreto,
            FechaCorteSat = leida.FechaCorte,
            FechaGeneracionSat = leida.FechaGeneracion,
            ConsultadoUtc = ahora,
        };

    /// <summary>
    /// Borra las filas del ejercicio de cada combinación y pone las nuevas en la misma
    /// transacción: lo consultado es lo que reemplaza.
    /// </summary>
    private async Task ReemplazarFacturasAsync(int empresaId, int ejercicio, HashSet<(SentidoVisor, string)> combinaciones,
        List<VisorFactura> nuevas, CancellationToken ct)
    {
        // ExecuteDeleteAsync runs straight against the database, outside the change tracker, but
        // inside this transaction. If the later SaveChanges fails, disposing the uncommitted
        // transaction rolls the deletes back, so old rows are never lost without new ones.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        foreach (var (sentido, tipo) in combinaciones)
            await _db.VisorFacturas.Where(f => f.EmpresaId == empresaId && f.Ejercicio == ejercicio
                && f.Sentido == sentido && f.TipoComprobante == tipo)
                .ExecuteDeleteAsync(ct);

        _db.VisorFacturas.AddRange(nuevas);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    private async Task MarcarNominaNoAplicaAsync(int empresaId, int ejercicio, DateTime ahora, CancellationToken ct)
    {
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // Both months and the annual row are cleared, then a single NoAplica row is written, so a
        // non-employer year always ends as exactly one row.
        await _db.VisorNominaMeses.Where(m => m.EmpresaId == empresaId && m.Ejercicio == ejercicio)
            .ExecuteDeleteAsync(ct);
        await _db.VisorNominaAnual.Where(a => a.EmpresaId == empresaId && a.Ejercicio == ejercicio)
            .ExecuteDeleteAsync(ct);

        _db.VisorNominaAnual.Add(new VisorNominaAnual
        {
            EmpresaId = empresaId,
            Ejercicio = ejercicio,
            NoAplica = true,
            ConsultadoUtc = ahora,
        });

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    private async Task GuardarNominaAsync(int empresaId, NominaVisorLeida n, AcumuladoNominaLeido a,
        IReadOnlyList<MesNominaLeido>? detalle, DateTime ahora, CancellationToken ct)
    {
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // The annual row is updated in place when it exists. NoAplica is cleared, so a year once
        // marked as not applying becomes a payroll year again.
        var anual = await _db.VisorNominaAnual
            .FirstOrDefaultAsync(x => x.EmpresaId == empresaId && x.Ejercicio == n.Ejercicio, ct);
        if (anual == null)
        {
            anual = new VisorNominaAnual { EmpresaId = empresaId, Ejercicio = n.Ejercicio };
            _db.VisorNominaAnual.Add(anual);
        }

        anual.NoAplica = false;
        anual.TotalSalarios = a.TotalSalarios;
        anual.TotalAsimilados = a.TotalAsimilados;
        anual.TotalExento = a.TotalExento;
        anual.SubsidioCausado = a.SubsidioCausado;
        anual.SubsidioEntregado = a.SubsidioEntregado;
        anual.TrabajadoresSalarios = a.TrabajadoresSalarios;
        anual.TrabajadoresAsimilados = a.TrabajadoresAsimilados;
        anual.IsrRetenido = a.IsrRetenido;
        anual.IsrEnterado = a.IsrEnterado;
        anual.MesInicial = a.MesInicial;
        anual.MesFinal = a.MesFinal;
        anual.ActualizadoSat = a.ActualizadoSat;
        // The PDF is replaced only when normalization returns a value, so a missing or rejected
        // PDF keeps the earlier one.
        var pdf = ValidadorPdf.Normalizar(n.PdfDetalleMensual);
        if (pdf != null) anual.PdfDetalleMensualPorGuardar = pdf;
        anual.ConsultadoUtc = ahora;

        if (detalle != null)
        {
            // Months are replaced as a whole, and only when the detail parsed. Months absent from
            // the new detail are removed.
            await _db.VisorNominaMeses.Where(m => m.EmpresaId == empresaId && m.Ejercicio == n.Ejercicio)
                .ExecuteDeleteAsync(ct);
            _db.VisorNominaMeses.AddRange(detalle.Select(m => new VisorNominaMes
            {
                EmpresaId = empresaId,
                Ejercicio = n.Ejercicio,
                Mes = m.Mes,
                Comprobantes = m.Comprobantes,
                PagosSalarios = m.PagosSalarios,
                PagosAsimilados = m.PagosAsimilados,
                Subsidio = m.Subsidio,
                IsrRetenido = m.IsrRetenido,
                IsrEnteradoSalarios = m.IsrEnteradoSalarios,
                IsrEnteradoAsimilados = m.IsrEnteradoAsimilados,
                ConsultadoUtc = ahora,
            }));
        }

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Antepone el prefijo salvo que el texto ya lo traiga.
    /// </summary>
    private static string ConPrefijo(string prefijo, string texto)
        => texto.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase) ? texto : prefijo + texto;

    /// <summary>
    /// Deja el contexto sin lo pendiente de las entidades del Visor SAT: un cambio marcado
    /// que un guardado posterior del mismo contexto llevaría pegado.
    /// </summary>
    private void Descartar()
    {
        // Entries() is copied with ToList before any State changes, so the loop does not modify
        // the collection it reads. Only Visor SAT entities are detached. The attempt entity keeps
        // its pending changes for the final save.
        foreach (var entry in _db.ChangeTracker.Entries().ToList())
        {
            if (entry.Entity is VisorFactura or VisorNominaMes or VisorNominaAnual)
                entry.State = EntityState.Detached;
        }
    }

    /// <summary>
    /// Example: "a\r\nb" gives "a". Trim removes the leftover carriage return.
    /// </summary>
    private static string PrimeraLinea(string mensaje) => mensaje.Split('\n')[0].Trim();

    /// <summary>
    /// Comprueba que la respuesta sea del sentido consultado —Emisor para las emitidas, Receptor
    /// para las recibidas— y deja solo las filas del ejercicio consultado. Devuelve null si no se
    /// debe guardar nada, y así se conserva lo de antes.
    /// </summary>
    internal static List<FilaVisorFactura>? FilasDeLaCombinacion(RespuestaFacturasVisor resp,
        ConsultaFacturasLeida leida, out string? problema)
    {
        problema = null;
        var etiqueta = $"facturas {resp.Ejercicio} {resp.Sentido} {resp.TipoComprobante}";
        // Any direction other than Emitidas expects Receptor.
        var tipoEsperado = resp.Sentido == SentidoVisor.Emitidas ? "Emisor" : "Receptor";
        if (!string.Equals(leida.Tipo, tipoEsperado, StringComparison.OrdinalIgnoreCase))
        {
            problema = $"{etiqueta}: la respuesta del SAT no corresponde a la consulta " +
                       $"(tipo \"{leida.Tipo}\", se esperaba {tipoEsperado}); no se guardó";
            return null;
        }

        var filas = leida.Filas.Where(f => f.Ejercicio == resp.Ejercicio).ToList();
        // When every row belongs to the queried year, it is returned with no warning. Example: 10
        // rows with 3 from another year leave 7 rows and the warning "se descartaron 3".
        if (filas.Count == leida.Filas.Count) return filas;

        // Rows came back, but none from the queried year, so the whole combination is dropped.
        if (filas.Count == 0)
        {
            problema = $"{etiqueta}: la respuesta del SAT es de otro ejercicio; no se guardó";
            return null;
        }

        problema = $"{etiqueta}: se descartaron {leida.Filas.Count - filas.Count} filas de otro ejercicio";
        return filas;
    }

    /// <summary>
    /// El acumulado es legible si nombra el mes inicial, fecha la actualización del SAT o trae
    /// algún monto o conteo distinto de cero.
    /// </summary>
    private static bool AcumuladoLegible(string? html, AcumuladoNominaLeido a)
    {
        // Whitespace HTML is unreadable even if the parser returned values. Otherwise, an all-zero
        // result with no start month and no update date counts as unreadable.
        if (string.IsNullOrWhiteSpace(html)) return false;
        return a.MesInicial != null || a.ActualizadoSat != null
            || a.TotalSalarios != 0 || a.TotalAsimilados != 0
            || a.IsrRetenido != 0 || a.IsrEnterado != 0
            || a.TrabajadoresSalarios != 0 || a.TrabajadoresAsimilados != 0;
    }
}
