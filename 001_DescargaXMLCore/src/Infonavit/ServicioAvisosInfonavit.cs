using System.Globalization;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Infonavit;

/// <summary>Resultado de subir uno o varios reportes de avisos.</summary>
public sealed record ResultadoCargaAvisos(bool Exito, string Mensaje, int Nuevos, int Repetidos);

/// <summary>
/// Sube los reportes de avisos: valida que su registro patronal esté entre los
/// de la empresa (leídos de sus recibos de nómina) y guarda los avisos dedupeando por Folio.
/// </summary>
public sealed class ServicioAvisosInfonavit
{
    /// <summary>Recibos que se muestrean para conocer los registros patronales; llegan en
    /// orden descendente por fecha, así que cubren los más recientes — y un reporte solo
    /// trae avisos de trabajadores actuales.</summary>
    private const int MuestraRecibos = 200;

    private readonly AppDbContext _db;
    private readonly IAlmacenArchivos _almacen;
    private readonly TimeProvider _reloj;
    private readonly IAvisoPendientes? _aviso;

    public ServicioAvisosInfonavit(
        AppDbContext db, IAlmacenArchivos almacen, TimeProvider reloj, IAvisoPendientes? aviso = null)
    {
        _db = db;
        _almacen = almacen;
        _reloj = reloj;
        _aviso = aviso;
    }

    /// <summary>
    /// Lee el reporte PDF, valida el registro patronal contra los de la empresa y, si todo
    /// cuadra, guarda los avisos. Lo que no cuadra (no es de avisos, no coincide con la
    /// empresa) y lo que impide guardar vuelven como <c>Mensaje</c>s para el usuario.
    /// </summary>
    public async Task<ResultadoCargaAvisos> SubirReporteAsync(
        int empresaId, string nombreArchivo, byte[] pdf, string usuario, CancellationToken ct)
    {
        var lectura = LectorReporteAvisosPdf.Leer(pdf);
        if (lectura.Reporte is null)
            return new(false, lectura.Error!, 0, 0);
        var reporte = lectura.Reporte;

        // Los registros patronales de la empresa salen de sus recibos de nómina descargados.
        var (registros, fallidos) = await RegistrosPatronalesAsync(empresaId, ct);
        // This separates two cases: receipts that exist but could not be read, and a company with
        // no downloaded payroll receipts at all.
        if (registros.Count == 0)
            return fallidos > 0
                ? new(false, $"No se pudieron leer los XML de nómina de la empresa ({fallidos} recibos); " +
                             "revisa que estén en el almacén.", 0, 0)
                : new(false, "Esta empresa todavía no tiene recibos de nómina descargados; " +
                             "descarga sus XML antes de subir avisos.", 0, 0);

        // The set holds normalized registrations, so the report's value must be normalized the
        // same way before the lookup. The stored notices also keep this normalized form.
        var nrpReporte = ValidadorAmortizaciones.NormalizarRegistro(reporte.RegistroPatronal);
        if (!registros.Contains(nrpReporte))
            return new(false, $"El reporte es del registro patronal {reporte.RegistroPatronal}, " +
                              "que no aparece en los recibos de nómina de esta empresa.", 0, 0);

        var avisosDominio = reporte.Avisos.Select(a => new AvisoInfonavit
        {
            RegistroPatronal = nrpReporte,
            Nss = a.Nss,
            NumeroCredito = a.NumeroCredito,
            Folio = a.Folio,
            Clasificacion = a.Clasificacion,
            // El tipo de aviso es la clasificación en dos dígitos: 01, 02 o 03.
            TipoAviso = ((int)a.Clasificacion).ToString("00", CultureInfo.InvariantCulture),
            Motivo = a.Motivo,
            FechaAviso = a.FechaAviso,
            // Una suspensión no trae tipo de descuento: queda vacío.
            TipoDescuento = a.TipoDescuento ?? "",
            Valor = a.Valor,
            Origen = OrigenAviso.ReportePdf,
            NombreArchivo = NombreRecortado(nombreArchivo),
            CargadoPor = usuario,
        }).ToList();

        int nuevos;
        int repetidos;
        try
        {
            (nuevos, repetidos) = await GuardarAsync(empresaId, avisosDominio, ct);
        }
        catch (DbUpdateException ex) when (!ErroresBase.EsIndiceUnico(ex))
        {
            // El change tracker falló con todo lo suyo: se limpia para no reintentar a ciegas
            // después. La causa real queda en la bitácora — el mensaje al usuario no cambia.
            _db.ChangeTracker.Clear();
            var detalle = $"Avisos de Infonavit: no se pudieron guardar los avisos del reporte. {ErroresBase.Detalle(ex)}";
            var bitacora = new LogEvento
            {
                TimestampUtc = _reloj.GetUtcNow().UtcDateTime,
                EmpresaId = empresaId,
                Tipo = TipoEvento.Avisos,
                Exito = false,
                Mensaje = ErroresBase.Recortar(detalle, 4000),
            };
            // The tracker was cleared just before this, so this SaveChanges writes only the log
            // entry and none of the failed notices.
            _db.Logs.Add(bitacora);
            try
            {
                await _db.SaveChangesAsync(ct);
            }
            catch (Exception logEx) when (logEx is not OperationCanceledException)
            {
                // If the log entry cannot be saved either, it is detached so that a later
                // SaveChanges on this same context does not try to write it again. Cancellation is
                // not caught here and still propagates.
                _db.Entry(bitacora).State = EntityState.Detached;
            }

            return new(false, "No se pudieron guardar los avisos del reporte; revisa la bitácora y vuelve a intentarlo.", 0, 0);
        }
        catch (DbUpdateException)
        {
            // Dos cargas del mismo reporte a la vez: choca el índice único (EmpresaId, Folio).
            return new(false, "Otra carga del mismo reporte se guardó al mismo tiempo; vuelve a intentarlo.", 0, 0);
        }

        // Avisos nuevos → reevaluar los cálculos diferidos de la empresa, para que los
        // pendientes dejen de aparecer sin esperar una sincronización.
        if (nuevos > 0)
            _aviso?.Reevaluar(new[] { empresaId }, FuentePendientes.Infonavit);

        return new(true,
            $"Registro patronal {reporte.RegistroPatronal}: {nuevos} avisos nuevos, {repetidos} ya estaban.",
            nuevos, repetidos);
    }

    /// <summary>Tope de <c>NombreArchivo</c>.</summary>
    private const int MaxNombreArchivo = 260;

    private static string NombreRecortado(string nombreArchivo)
    {
        // Solo importa el nombre, no la ruta, y se recorta al tope.
        var nombre = Path.GetFileName(nombreArchivo);
        return nombre.Length > MaxNombreArchivo ? nombre[..MaxNombreArchivo] : nombre;
    }

    /// <summary>
    /// Guarda los avisos dedupeando por (EmpresaId, Folio): los que ya existen no se
    /// tocan, así que un reporte nuevo solo puede agregar — nunca perder — los de un
    /// reporte anterior. Devuelve cuántos fueron nuevos y cuántos ya estaban.
    /// </summary>
    public async Task<(int Nuevos, int Repetidos)> GuardarAsync(
        int empresaId, IReadOnlyList<AvisoInfonavit> avisos, CancellationToken ct)
    {
        var foliosExistentes = (await _db.AvisosInfonavit
                .Where(a => a.EmpresaId == empresaId)
                .Select(a => a.Folio)
                .ToListAsync(ct))
            .ToHashSet();

        // One timestamp is shared by every notice saved in this batch.
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        var nuevos = 0;
        foreach (var aviso in avisos)
        {
            // HashSet.Add returns false both for folios already stored and for a folio repeated
            // inside this same report. Either way the notice is counted as repeated and never
            // added twice.
            if (!foliosExistentes.Add(aviso.Folio))
                continue; // ya estaba; no se toca
            aviso.EmpresaId = empresaId;
            aviso.CargadoUtc = ahora;
            _db.AvisosInfonavit.Add(aviso);
            nuevos++;
        }

        await _db.SaveChangesAsync(ct);
        // Worked example: a report has 10 notices, 3 of their folios are already stored and 1
        // folio appears twice. That gives 6 new and 4 repeated.
        return (nuevos, avisos.Count - nuevos);
    }

    /// <summary>
    /// Registros patronales de los recibos de nómina ya descargados de la empresa, con el
    /// RFC propio del emisor. Recibos que no se leen no se cuentan; lo que se lee y trae
    /// un nodo vacío no discrimina (el llamador distingue ambos casos).
    /// Se muestrean los más recientes: un reporte de avisos solo trae trabajadores actuales.
    /// </summary>
    public async Task<(IReadOnlySet<string> Registros, int Fallidos)> RegistrosPatronalesAsync(int empresaId, CancellationToken ct)
    {
        // FirstAsync throws if no company has this id, so an unknown company surfaces as an
        // exception rather than an empty set.
        var rfc = await _db.Empresas.Where(e => e.Id == empresaId).Select(e => e.Rfc).FirstAsync(ct);

        // Only payroll receipts issued under the company's own RFC that have a stored file count.
        // The sort runs before Take, so the 200 receipts are the newest by date.
        var recibos = await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId
                     && c.TipoComprobante == "N"
                     && c.RfcEmisor == rfc
                     && c.RutaArchivo != null
                     && c.Estado != EstadoCfdi.Conocido
                     && c.Estado != EstadoCfdi.ErrorDescarga)
            .OrderByDescending(c => c.Fecha)
            .Take(MuestraRecibos)
            .ToListAsync(ct);

        var leidos = await LectorRecibosNomina.LeerAsync(_almacen, recibos, ct);
        var registros = new HashSet<string>(StringComparer.Ordinal);
        foreach (var recibo in leidos.Recibos)
        {
            var nrp = recibo.Nomina?.RegistroPatronal;
            // A receipt whose employer-registration node is missing or empty adds nothing. It is
            // also not counted as a failed read.
            if (nrp is { Length: > 0 })
                registros.Add(ValidadorAmortizaciones.NormalizarRegistro(nrp));
        }
        return (registros, leidos.LecturasFallidas);
    }
}

/// <summary>Captura de valores Infonavit (los vigentes entran sin tocar código) con la
/// regla de no empalmar periodos.</summary>
public sealed class ServicioValoresInfonavit
{
    private readonly AppDbContext _db;
    private readonly IAvisoPendientes? _aviso;

    public ServicioValoresInfonavit(AppDbContext db, IAvisoPendientes? aviso = null)
    {
        _db = db;
        _aviso = aviso;
    }

    public async Task<IReadOnlyList<ValorInfonavit>> ListarAsync(CancellationToken ct)
        => await _db.ValoresInfonavit.AsNoTracking()
            .OrderBy(v => v.Concepto).ThenByDescending(v => v.Desde).ToListAsync(ct);

    /// <summary>Alta o edición de un valor; devuelve <c>null</c> si quedó bien —
    /// también editando (misma clave concepto/desde)— o el motivo.</summary>
    public async Task<string?> GuardarAsync(ConceptoValorInfonavit concepto, DateOnly desde,
        DateOnly? hasta, decimal valor, CancellationToken ct)
    {
        // Both bounds are exclusive, so 0 and 100 000 are both rejected.
        if (valor <= 0 || valor >= 100_000)
            return "El valor debe ser mayor a cero.";
        // A period whose end equals its start is accepted as a single day.
        if (hasta is { } finPlano && finPlano < desde)
            return "La fecha final no puede ser anterior a la inicial.";

        var de = await _db.ValoresInfonavit.Where(v => v.Concepto == concepto).ToListAsync(ct);
        var igual = de.FirstOrDefault(v => v.Desde == desde);
        var fin = hasta ?? DateOnly.MaxValue;
        // Excluding the row that has the same start date turns this into an edit rather than a
        // self-overlap. Bounds are inclusive and an open end counts as DateOnly.MaxValue. For
        // example, an existing period from 01/02/2017 to 31/12/2017 overlaps a new one starting
        // 31/12/2017.
        var empalma = de.Where(v => !ReferenceEquals(v, igual))
            .FirstOrDefault(v => v.Desde <= fin && (v.Hasta ?? DateOnly.MaxValue) >= desde);
        if (empalma is not null)
            return $"Se traslapa con el valor vigente desde {empalma.Desde.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}.";

        if (igual is null)
            _db.ValoresInfonavit.Add(new ValorInfonavit
                { Concepto = concepto, Desde = desde, Hasta = hasta, Valor = valor });
        else
        {
            igual.Hasta = hasta;
            igual.Valor = valor;
        }
        await _db.SaveChangesAsync(ct);

        // Capturar o corregir un periodo deja destrabados (o trabados) los cálculos que
        // esperaban ese valor — se reevalúan sin esperar al próximo ciclo.
        if (_aviso is not null)
        {
            // A reference value applies to every company, so all companies that have stored
            // notices are reevaluated, not just one.
            var empresaIds = await _db.AvisosInfonavit.Select(a => a.EmpresaId)
                .Distinct().ToListAsync(ct);
            if (empresaIds.Count > 0)
                _aviso.Reevaluar(empresaIds, FuentePendientes.Infonavit);
        }

        return null;
    }
}

/// <summary>
/// Siembra los 2 conceptos: UMI anual (2005-2024, con 2017 partido en dos periodos)
/// y el seguro de daños por periodos desde 2005.
/// </summary>
public static class SiembraValoresInfonavit
{
    /// <summary>
    /// 2017 is left out of this table on purpose. Its two periods are added separately, and adding
    /// it here as well would overlap them.
    /// </summary>
    private static readonly (int Anio, decimal Valor)[] Anuales =
    [
        (2005, 46.80m), (2006, 48.67m), (2007, 50.57m), (2008, 52.59m),
        (2009, 54.80m), (2010, 57.46m), (2011, 59.82m), (2012, 62.33m),
        (2013, 64.76m), (2014, 67.29m), (2015, 70.10m), (2016, 73.04m),
        (2018, 78.43m), (2019, 82.22m), (2020, 84.55m), (2021, 87.21m),
        (2022, 91.56m), (2023, 96.32m), (2024, 100.84m),
    ];

    /// <summary>Siembra sin pisar: si ya hay algún valor capturado o sembrado, no hace nada.</summary>
    public static async Task AplicarAsync(AppDbContext db, CancellationToken ct)
    {
        // If any row exists for either concept, the whole seed is skipped, so a partial manual
        // entry blocks it completely. Seeding also bypasses the overlap check in
        // ServicioValoresInfonavit.
        if (await db.ValoresInfonavit.AnyAsync(ct)) return;

        foreach (var (anio, v) in Anuales)
            db.ValoresInfonavit.Add(Umi(new(anio, 1, 1), new(anio, 12, 31), v));
        // 2017 cambia de valor en febrero: enero con el de 2016, febrero-diciembre con el nuevo.
        db.ValoresInfonavit.Add(Umi(new(2017, 1, 1), new(2017, 1, 31), 73.04m));
        db.ValoresInfonavit.Add(Umi(new(2017, 2, 1), new(2017, 12, 31), 75.49m));

        // El último periodo del seguro queda abierto.
        db.ValoresInfonavit.Add(Seguro(new(2005, 1, 1), new DateOnly(2008, 12, 31), 8));
        db.ValoresInfonavit.Add(Seguro(new(2009, 1, 1), new DateOnly(2010, 8, 31), 13));
        // An open end means this period stays in effect until a later one is entered with a
        // closing date.
        db.ValoresInfonavit.Add(Seguro(new(2010, 9, 1), null, 15));
        await db.SaveChangesAsync(ct);
    }

    private static ValorInfonavit Umi(DateOnly desde, DateOnly hasta, decimal v)
        => new() { Concepto = ConceptoValorInfonavit.Umi, Desde = desde, Hasta = hasta, Valor = v };

    private static ValorInfonavit Seguro(DateOnly desde, DateOnly? hasta, decimal v)
        => new() { Concepto = ConceptoValorInfonavit.SeguroDanos, Desde = desde, Hasta = hasta, Valor = v };
}
