using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Las consultas del panel "Pendientes", todas a la base de datos y ninguna
/// guardada fuera de ella.
/// </summary>
public sealed class ConsultaPendientes
{
    private readonly AppDbContext _db;

    /// <summary>
    /// Cap on cards shown per ColumnasAsync column; the count is not capped.
    /// </summary>
    public const int MaximoPorColumna = 100;
    /// <summary>
    /// How far back ColumnasAsync brings closed pendings.
    /// </summary>
    public const int DiasCerradosEnColumnas = 30;

    public ConsultaPendientes(AppDbContext db) => _db = db;

    /// <summary>En qué columna del tablero cae cada tipo de pendiente.</summary>
    public static ColumnaTablero Columna(TipoPendiente tipo) => tipo switch
    {
        TipoPendiente.Declaracion
        or TipoPendiente.TopeFacilidadRebasado
        or TipoPendiente.IngresosNominalesNoCoinciden => ColumnaTablero.Declaraciones,
        TipoPendiente.OpinionNegativa => ColumnaTablero.Opiniones,
        TipoPendiente.DocumentoFaltante
        or TipoPendiente.EfirmaPorVencer
        or TipoPendiente.CsdPorVencer => ColumnaTablero.Documentos,
        TipoPendiente.CfdiSinContabilizar => ColumnaTablero.SinContabilizar,
        TipoPendiente.ErrorTecnico
        or TipoPendiente.ActualizacionDisponible
        or TipoPendiente.AlmacenDocumentos
        or TipoPendiente.CorreoSinConfigurar
        or TipoPendiente.ServicioActualizadorDetenido
        or TipoPendiente.CertificadoHttpsPorVencer
        or TipoPendiente.TareaCertificadosSinReportar
        or TipoPendiente.BaseContableConProblema => ColumnaTablero.Errores,
        TipoPendiente.CancelacionTardia => ColumnaTablero.Cancelaciones,
        TipoPendiente.ContabilidadRechazada
        or TipoPendiente.BalanzaFaltante => ColumnaTablero.ContabilidadElectronica,
        TipoPendiente.IsrNominaNoEnterado => ColumnaTablero.NominaSat,
        TipoPendiente.ProveedorEfos => ColumnaTablero.Efos,
        TipoPendiente.AnticipoPorCompletar => ColumnaTablero.Anticipos,
        TipoPendiente.NotificacionPorAbrir
        or TipoPendiente.NotificacionRecibida
        or TipoPendiente.SolicitudCancelacion
        or TipoPendiente.BuzonPidioFirmar
        or TipoPendiente.ComunicadoBuzon => ColumnaTablero.Buzon,
        TipoPendiente.AmortizacionInfonavit => ColumnaTablero.Infonavit,
        TipoPendiente.ValidacionesCfdi
        or TipoPendiente.IepsMalCalculado
        or TipoPendiente.NominaConAlertas => ColumnaTablero.Validaciones,
        TipoPendiente.Manual => ColumnaTablero.Manuales,
        _ => throw new ArgumentOutOfRangeException(nameof(tipo))
    };

    /// <summary>
    /// Also throws for an unmapped column. Every column that Columna can return needs a title here.
    /// </summary>
    public static string Titulo(ColumnaTablero c) => c switch
    {
        ColumnaTablero.Declaraciones => "Declaraciones",
        ColumnaTablero.Opiniones => "Opiniones",
        ColumnaTablero.Documentos => "Documentos y e.firma",
        ColumnaTablero.SinContabilizar => "Sin contabilizar",
        ColumnaTablero.Errores => "Errores",
        ColumnaTablero.Cancelaciones => "Cancelaciones",
        ColumnaTablero.ContabilidadElectronica => "Contab. electrónica",
        ColumnaTablero.NominaSat => "Nómina SAT",
        ColumnaTablero.Efos => "EFOS",
        ColumnaTablero.Anticipos => "Anticipos",
        ColumnaTablero.Buzon => "Buzón",
        ColumnaTablero.Infonavit => "INFONAVIT",
        ColumnaTablero.Validaciones => "Validaciones",
        ColumnaTablero.Manuales => "Manuales",
        _ => throw new ArgumentOutOfRangeException(nameof(c))
    };

    public static IReadOnlyList<CategoriaPendientes> Categorias(IEnumerable<TarjetaPendiente> tarjetas)
    {
        var cuenta = tarjetas
            .GroupBy(t => Columna(t.Tipo))
            .ToDictionary(g => g.Key, g => g.Count());

        // Se ordenan por CANTIDAD (las que más tarjetas tienen primero) y, a
        // igual cantidad, por título.
        var comparador = System.StringComparer.Create(
            System.Globalization.CultureInfo.GetCultureInfo("es-MX"), ignoreCase: true);

        return cuenta
            .Where(kv => kv.Value > 0)
            .Select(kv => new CategoriaPendientes(
                kv.Key, Titulo(kv.Key),
                // Los tipos que caen en esta columna.
                Enum.GetValues<TipoPendiente>().Where(t => Columna(t) == kv.Key).ToList(),
                kv.Value))
            .OrderByDescending(c => c.Cantidad)
            .ThenBy(c => c.Titulo, comparador)
            .ToList();
    }

    /// <summary>El nombre de la fuente como se muestra en pantalla.</summary>
    public static string NombreFuente(FuentePendientes f) => f switch
    {
        FuentePendientes.Declaraciones => "Declaraciones",
        FuentePendientes.Opiniones => "Opiniones",
        FuentePendientes.DocumentosVigentes => "Documentos y e.firma",
        FuentePendientes.Contabilizacion => "Contabilización",
        FuentePendientes.ErroresTecnicos => "Errores técnicos",
        FuentePendientes.CancelacionesTardias => "Cancelaciones",
        FuentePendientes.ContabilidadElectronica => "Contabilidad electrónica",
        FuentePendientes.VisorSat => "Visor SAT",
        FuentePendientes.Efos => "EFOS 69-B",
        FuentePendientes.Anticipos => "Anticipos",
        FuentePendientes.Facilidades => "Facilidades fiscales",
        FuentePendientes.IngresosDeclarados => "Ingresos declarados",
        FuentePendientes.BuzonTributario => "Buzón Tributario",
        FuentePendientes.Validaciones => "Validaciones",
        FuentePendientes.Infonavit => "INFONAVIT",
        FuentePendientes.Ieps => "IEPS",
        FuentePendientes.Nomina => "Nómina",
        _ => f.ToString()
    };

    /// Ventana para mostrar los cerrados en la lista: un año.
    private static readonly TimeSpan VentanaCerrados = TimeSpan.FromDays(365);

    /// <summary>
    /// Strictly after today: on the PospuestoHasta day itself the pending counts as open again.
    /// </summary>
    private static bool EstaPospuesto(PendienteCliente p, DateOnly hoy)
        => p.PospuestoHasta is { } h && h > hoy;

    /// <summary>
    /// Los datos del tablero: una fila por empresa y la cuenta de sus pendientes
    /// en cada columna. Solo cuentan los pendientes abiertos y NO pospuestos;
    /// los pospuestos se cuentan aparte.
    /// </summary>
    public async Task<IReadOnlyList<FilaTablero>> TableroAsync(
        IReadOnlyList<int> empresaIds, FiltroPendientes filtro, DateOnly hoy,
        CancellationToken ct)
    {
        // An empty company list returns at once without querying.
        if (empresaIds.Count == 0) return Array.Empty<FilaTablero>();

        var empresas = await _db.Empresas.AsNoTracking()
            .Where(e => e.Activa && empresaIds.Contains(e.Id))
            .Select(e => new { e.Id, e.Rfc, e.RazonSocial })
            .ToListAsync(ct);
        // Only active companies; pendings and evaluations of inactive ones are never read.
        var ids = empresas.Select(x => x.Id).ToList();

        // Los abiertos de todas las empresas en una sola consulta; el filtro de
        // negocio se aplica en memoria.
        var pendientes = (await FiltroResponsableConsulta.DeResponsable(
                    _db.Pendientes.AsNoTracking()
                        .Where(p => ids.Contains(p.EmpresaId)
                            && p.Estado == EstadoPendiente.Abierto),
                    filtro.Responsable)
                .ToListAsync(ct))
            .Where(filtro.Incluye)
            .ToList();

        // Una sola consulta también de las evaluaciones.
        var evaluaciones = await _db.EvaluacionesPendientes.AsNoTracking()
            .Where(e => ids.Contains(e.EmpresaId))
            .ToListAsync(ct);

        var fuentes = MapaFuentes.Separar(FuentePendientes.Todas);
        var filas = new List<FilaTablero>();
        foreach (var e in empresas)
        {
            var todos = pendientes.Where(p => p.EmpresaId == e.Id).ToList();
            var cuentan = todos.Where(p => !EstaPospuesto(p, hoy)).ToList();
            var celdas = Enum.GetValues<ColumnaTablero>().ToDictionary(c => c, c =>
            {
                var de = cuentan.Where(p => Columna(p.Tipo) == c).ToList();
                // Max is taken only on a non-empty list, because Max over an empty sequence of a
                // non-nullable type throws.
                return new CeldaTablero(de.Count,
                    de.Count == 0 ? null : (SeveridadPendiente?)de.Max(p => p.Severidad));
            });
            var suyas = evaluaciones.Where(x => x.EmpresaId == e.Id).ToList();
            // La revisión completa más vieja; sin fecha mientras falte alguna
            // fuente por evaluar.
            DateTime? ultima = fuentes.All(f => suyas.Any(x => x.Fuente == f))
                ? suyas.Min(x => x.UltimaUtc)
                : null;
            filas.Add(new FilaTablero(
                e.Id, e.Rfc, e.RazonSocial,
                celdas,
                cuentan.Count,
                cuentan.Count == 0 ? null : (SeveridadPendiente?)cuentan.Max(p => p.Severidad),
                // Los pospuestos.
                todos.Count - cuentan.Count,
                ultima,
                suyas.Where(x => !x.Exito)
                    .OrderBy(x => x.Fuente)
                    .Select(x => NombreFuente(x.Fuente))
                    .ToList()));
        }
        // Rows with no counted pendings have a null Maxima and sort as the severity enum's zero
        // value. Ties go to the larger total, then to the company name.
        return filas
            .OrderByDescending(f => f.Maxima.GetValueOrDefault())
            .ThenByDescending(f => f.Total)
            .ThenBy(f => f.RazonSocial)
            .ToList();
    }

    /// <summary>
    /// El encabezado de una página de Pendientes: para quién es y qué se revisó.
    /// </summary>
    public async Task<EncabezadoCliente?> EncabezadoClienteAsync(
        int empresaId, CancellationToken ct)
    {
        // An inactive or missing company gives null.
        var empresa = await _db.Empresas.AsNoTracking()
            .Where(e => e.Id == empresaId && e.Activa)
            .Select(e => new { e.Id, e.Rfc, e.RazonSocial })
            .FirstOrDefaultAsync(ct);
        if (empresa == null) return null;

        var evaluadas = await _db.EvaluacionesPendientes.AsNoTracking()
            .Where(e => e.EmpresaId == empresaId)
            .ToListAsync(ct);

        // A source never evaluated is shown with no date and as successful, so it does not appear
        // as a failure.
        var revisiones = MapaFuentes.Separar(FuentePendientes.Todas)
            .Select(f =>
            {
                var e = evaluadas.FirstOrDefault(x => x.Fuente == f);
                return e == null
                    ? new EvaluacionVista(f, NombreFuente(f), null, Exito: true, null)
                    : new EvaluacionVista(f, NombreFuente(f), e.UltimaUtc, e.Exito, e.Mensaje);
            })
            .ToList();

        return new EncabezadoCliente(empresa.Id, empresa.Rfc, empresa.RazonSocial, revisiones);
    }

    /// Titular del grupo de estado de la lista.
    public static string TituloEstado(ColumnaEstado c) => c switch
    {
        ColumnaEstado.PorAtender => "Por atender",
        ColumnaEstado.Pospuesto => "Pospuesto",
        ColumnaEstado.Resuelto => "Resuelto",
        _ => "Cerrado",
    };

    /// <summary>
    /// Razón social y RFC de un conjunto de empresas activas, en una sola
    /// consulta.
    /// </summary>
    private async Task<Dictionary<int, EmpresaLigera>> EmpresasAsync(
        IReadOnlyList<int> ids, CancellationToken ct)
        => await _db.Empresas.AsNoTracking()
            .Where(e => e.Activa && ids.Contains(e.Id))
            .Select(e => new EmpresaLigera(e.Id, e.Rfc, e.RazonSocial))
            .ToDictionaryAsync(e => e.Id, ct);

    private sealed record EmpresaLigera(int Id, string Rfc, string RazonSocial);

    /// <summary>
    /// La suma de horas de cada pendiente: una sola consulta trae los renglones
    /// y la suma se hace al salir.
    /// </summary>
    private async Task<Dictionary<int, decimal>> HorasAsync(
        IEnumerable<int> pendienteIds, CancellationToken ct)
    {
        // Duplicate ids are collapsed, and an empty set skips the query.
        var ids = pendienteIds.Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<int, decimal>();
        return (await _db.HorasPendiente.AsNoTracking()
                .Where(h => ids.Contains(h.PendienteClienteId))
                .Select(h => new { h.PendienteClienteId, h.Horas })
                .ToListAsync(ct))
            .GroupBy(f => f.PendienteClienteId)
            .ToDictionary(g => g.Key, g => g.Sum(f => f.Horas));
    }

    /// <summary>La tarjeta que se pinta para un pendiente.</summary>
    private static TarjetaPendiente Tarjeta(PendienteCliente p, EmpresaLigera e,
        DateOnly hoy, IReadOnlyDictionary<int, decimal> horas,
        IReadOnlyDictionary<int, string> nombres)
    {
        var pospuesto = EstaPospuesto(p, hoy);
        // Due today is not overdue. Postponed and non-open pendings are never marked overdue,
        // whatever their date.
        var vencido = p.Estado == EstadoPendiente.Abierto && !pospuesto
            && p.Vencimiento is { } v && v < hoy;
        return new TarjetaPendiente(
            p.Id, p.EmpresaId, e.Rfc, e.RazonSocial, p.Tipo, p.Ejercicio, p.Periodo,
            p.Severidad, p.Motivo, p.Enlace, p.Estado, p.PospuestoHasta, pospuesto,
            p.Vencimiento, vencido, p.PrimeraVezUtc, p.ResueltoUtc, p.CerradoUtc,
            p.Titulo, p.RecurrenteId, horas.GetValueOrDefault(p.Id), p.ResponsableId,
            p.ResponsableId is { } r ? nombres.GetValueOrDefault(r) ?? $"#{r}" : null,
            p.Clave);
    }

    private static IEnumerable<TarjetaPendiente> Ordenar(
        IEnumerable<TarjetaPendiente> t)
        => t.OrderByDescending(x => x.Severidad)
            .ThenBy(x => x.Vencimiento ?? DateOnly.MaxValue)
            .ThenBy(x => x.PrimeraVezUtc);

    /// <summary>
    /// Los estados que cubre la lista: los que trae quien llama, o —si nadie
    /// los pidió— los abiertos, más los pospuestos y los resueltos si se piden.
    /// </summary>
    public static IReadOnlySet<EstadoLista> EstadosEfectivos(
        FiltroPendientes filtro, bool verPospuestos, bool verResueltos)
    {
        var s = filtro.Estados;
        // States sent by the caller take over completely; verPospuestos and verResueltos are then
        // ignored.
        if (s is { Count: > 0 }) return s;

        var def = new HashSet<EstadoLista> { EstadoLista.Abiertos };
        if (verPospuestos) def.Add(EstadoLista.Pospuestos);
        if (verResueltos)
        {
            // Asking for resolved ones brings both kinds: Atendidos for those resolved by a user
            // and Resueltos for the rest.
            def.Add(EstadoLista.Atendidos);
            def.Add(EstadoLista.Resueltos);
        }
        return def;
    }

    /// <summary>
    /// The last arm covers every state other than Abierto and ResueltoPorUsuario, including
    /// Cerrado.
    /// </summary>
    private static bool EnEstados(PendienteCliente p,
        IReadOnlySet<EstadoLista> estados, DateOnly hoy) => p.Estado switch
    {
        EstadoPendiente.Abierto => estados.Contains(
            EstaPospuesto(p, hoy) ? EstadoLista.Pospuestos : EstadoLista.Abiertos),
        EstadoPendiente.ResueltoPorUsuario => estados.Contains(EstadoLista.Atendidos),
        _ => estados.Contains(EstadoLista.Resueltos),
    };

    /// <summary>
    /// Las filas del listado de pendientes.
    ///
    /// Las empresas, el estado y el responsable viajan al SQL; los demás
    /// filtros —vencimiento, estado de la lista, búsqueda y prioridad— se
    /// aplican en memoria.
    /// </summary>
    /// <param name="venceEl">Filtra a un solo vencimiento concreto (la ficha de
    /// una fecha del calendario).</param>
    public async Task<IReadOnlyList<TarjetaPendiente>> ListaAsync(
        IReadOnlyList<int> empresaIds, FiltroPendientes filtro,
        bool verPospuestos, bool verResueltos, DateOnly? venceEl,
        DateOnly hoy, CancellationToken ct)
    {
        var empresas = await EmpresasAsync(empresaIds, ct);

        // Los cerrados solo entran si se piden los resueltos, y acotados a la
        // ventana del historial visible (un año).
        var limiteCerrados = hoy.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc) - VentanaCerrados;
        var estados = EstadosEfectivos(filtro, verPospuestos, verResueltos);
        var ids = empresas.Keys.ToList();
        var lista = await FiltroResponsableConsulta.DeResponsable(
                _db.Pendientes.AsNoTracking()
                    .Where(p => ids.Contains(p.EmpresaId)
                        && (p.Estado != EstadoPendiente.Cerrado
                            || (estados.Contains(EstadoLista.Resueltos) && p.CerradoUtc >= limiteCerrados))),
                filtro.Responsable)
            .ToListAsync(ct);

        var filas = lista
            .Where(p => venceEl is { } d ? p.Vencimiento == d && filtro.IncluyeTipoYSeveridad(p)
                : filtro.Incluye(p))
            .Where(p => filtro.IncluyeVencimiento(p, hoy))
            .Where(p => filtro.IncluyeRangoVencimiento(p, hoy))
            .Where(p => EnEstados(p, estados, hoy))
            .ToList();

        var horas = await HorasAsync(filas.Select(p => p.Id), ct);
        var nombres = await ResponsablesPendientes.NombresAsync(
            _db, filas.Select(p => p.ResponsableId), ct);
        // The indexer finds every company, because the query was limited to the keys of empresas.
        var tarjetas = filas.Select(p => Tarjeta(p, empresas[p.EmpresaId], hoy, horas, nombres))
            .Where(t => filtro.IncluyeBusquedaYPrioridad(t, hoy)); // las que el SQL no traduce
        return OrdenPendientes.Aplicar(tarjetas, null, false);
    }

    /// <summary>Las cifras de la vista despachada.</summary>
    public async Task<CifrasDespacho> CifrasAsync(IReadOnlyList<int> empresaIds,
        FiltroPendientes filtro, DateOnly hoy, CancellationToken ct)
    {
        var empresas = await EmpresasAsync(empresaIds, ct);
        var ids = empresas.Keys.ToList();
        var filas = (await FiltroResponsableConsulta.DeResponsable(
                    _db.Pendientes.AsNoTracking()
                        .Where(p => ids.Contains(p.EmpresaId)
                            && p.Estado == EstadoPendiente.Abierto),
                    filtro.Responsable)
                .ToListAsync(ct))
            .Where(filtro.Incluye);
        return CifrasDespacho.Calcular(filas, hoy);
    }

    /// <summary>
    /// Las columnas de la vista despachada, con su conteo y a lo más
    /// <see cref="MaximoPorColumna"/> tarjetas cada una. Una consulta plana
    /// —filtros de negocio en SQL, búsqueda y orden en memoria— que se reparte
    /// por columna.
    /// </summary>
    public async Task<IReadOnlyList<ColumnaVista>> ColumnasAsync(
        IReadOnlyList<int> empresaIds, FiltroPendientes filtro, DateOnly hoy,
        CancellationToken ct)
    {
        var empresas = await EmpresasAsync(empresaIds, ct);
        var ids = empresas.Keys.ToList();

        // Los cerrados solo de los últimos DiasCerradosEnColumnas días.
        var limiteCerrados = hoy.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)
            .AddDays(-DiasCerradosEnColumnas);

        var filas = await FiltroResponsableConsulta.DeResponsable(
                _db.Pendientes.AsNoTracking()
                    .Where(p => ids.Contains(p.EmpresaId)
                        && (p.Estado != EstadoPendiente.Cerrado
                            || p.CerradoUtc >= limiteCerrados)),
                filtro.Responsable)
            .ToListAsync(ct);
        var lista = filas.Where(filtro.Incluye)
            .Where(p => filtro.IncluyeVencimiento(p, hoy))
            .ToList();

        var horas = await HorasAsync(lista.Select(p => p.Id), ct);
        var nombres = await ResponsablesPendientes.NombresAsync(
            _db, lista.Select(p => p.ResponsableId), ct);
        var tarjetas = lista
            .Select(p => Tarjeta(p, empresas[p.EmpresaId], hoy, horas, nombres))
            .Where(t => filtro.IncluyeBusquedaYPrioridad(t, hoy))
            .ToList();

        // Every ColumnaEstado is returned, including empty ones.
        return Enum.GetValues<ColumnaEstado>()
            .Select(c =>
            {
                var delC = tarjetas.Where(t => t.ColumnaEstado == c).ToList();
                // The count covers the whole column, but only the first 100 in Ordenar order are
                // shown. For example, 250 cards give Cantidad 250 with 100 cards.
                var mostradas = Ordenar(delC).Take(MaximoPorColumna).ToList();
                return new ColumnaVista(c, TituloEstado(c), delC.Count, mostradas);
            })
            .ToList();
    }

    /// <summary>
    /// El calendario mensual: seis semanas a partir del lunes de la semana del
    /// día 1, cada día con los pendientes abiertos que vencen ese día, listos
    /// para pintar sin más consultas.
    /// </summary>
    public async Task<CalendarioVista> CalendarioAsync(
        IReadOnlyList<int> empresaIds, FiltroPendientes filtro, int anio, int mes,
        DateOnly hoy, CancellationToken ct)
    {
        var primero = new DateOnly(anio, mes, 1);
        // Monday-based weekday offset of the 1st: Sunday (0) gives 6 and Monday (1) gives 0. For
        // example, if the 1st is a Wednesday (3), (3 + 6) % 7 = 2, so the grid starts two days
        // earlier.
        var desdeLunes = ((int)primero.DayOfWeek + 6) % 7;
        var inicio = primero.AddDays(-desdeLunes);
        // Inclusive end of the 42-day grid (six weeks), matching Enumerable.Range(0, 42) below.
        // Six weeks always hold the whole month, because at most 6 leading days plus 31 days is
        // 37.
        var fin = inicio.AddDays(41);

        var empresas = await EmpresasAsync(empresaIds, ct);
        var ids = empresas.Keys.ToList();
        var filas = (await FiltroResponsableConsulta.DeResponsable(
                    _db.Pendientes.AsNoTracking()
                        .Where(p => ids.Contains(p.EmpresaId)
                            && p.Estado == EstadoPendiente.Abierto
                            && p.Vencimiento != null
                            && p.Vencimiento >= inicio
                            && p.Vencimiento <= fin),
                    filtro.Responsable)
                .ToListAsync(ct))
            .Where(filtro.IncluyeTipoYSeveridad)
            .ToList();

        var horas = await HorasAsync(filas.Select(p => p.Id), ct);
        var nombres = await ResponsablesPendientes.NombresAsync(
            _db, filas.Select(p => p.ResponsableId), ct);
        var tarjetas = filas
            .Select(p => Tarjeta(p, empresas[p.EmpresaId], hoy, horas, nombres))
            .ToList();

        var dias = Enumerable.Range(0, 42)
            .Select(i => inicio.AddDays(i))
            .Select(d => new DiaCalendario(
                d, d.Month == mes && d.Year == anio, d == hoy,
                Ordenar(tarjetas.Where(t => t.Vencimiento == d)).ToList()))
            .ToList();
        return new CalendarioVista(anio, mes, hoy, dias);
    }

    /// <summary>
    /// La bitácora de un pendiente, de lo más reciente a lo más viejo; null si
    /// el pendiente no es de una empresa permitida.
    /// </summary>
    public async Task<IReadOnlyList<ActividadVista>?> BitacoraAsync(
        IReadOnlyCollection<int> empresasPermitidas, int pendienteId, CancellationToken ct)
    {
        var permitidas = empresasPermitidas.ToList();
        // The permission check runs before the log is read. A missing pendiente and one from
        // another company both give null.
        if (!await _db.Pendientes.AnyAsync(
                p => p.Id == pendienteId && permitidas.Contains(p.EmpresaId), ct))
            return null;

        return await _db.ActividadesPendiente.AsNoTracking()
            .Where(a => a.PendienteClienteId == pendienteId)
            .OrderByDescending(a => a.FechaUtc)
            .ThenByDescending(a => a.Id)
            .Select(a => new ActividadVista(a.FechaUtc, a.NombreUsuario, a.Tipo, a.Texto, a.Origen))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Empresa, tipo y clave de un pendiente; null si no existe o no es de una
    /// empresa permitida.
    /// </summary>
    public async Task<(int, TipoPendiente, string)?> IdentidadAsync(
        IReadOnlyCollection<int> empresasPermitidas, int pendienteId, CancellationToken ct)
    {
        var permitidas = empresasPermitidas.ToList();
        var fila = await _db.Pendientes.AsNoTracking()
            .Where(x => x.Id == pendienteId && permitidas.Contains(x.EmpresaId))
            .Select(x => new { x.EmpresaId, x.Tipo, x.Clave })
            .FirstOrDefaultAsync(ct);
        return fila == null ? null : (fila.EmpresaId, fila.Tipo, fila.Clave);
    }

    /// <summary>
    /// Los usuarios activos a los que se puede asignar un pendiente de estas
    /// empresas, cada uno con las empresas que puede ver.
    /// </summary>
    public async Task<IReadOnlyList<CandidatoResponsable>> CandidatosAsync(
        IReadOnlyCollection<int> empresaIds, CancellationToken ct)
    {
        if (empresaIds.Count == 0) return Array.Empty<CandidatoResponsable>();

        var usuarios = await _db.Usuarios.AsNoTracking()
            .Where(u => u.Activo)
            .Select(u => new { u.Id, u.NombreUsuario, u.Nombre, u.Apellidos, u.EquipoId })
            .ToListAsync(ct);
        var equipos = await _db.Equipos.AsNoTracking()
            .ToDictionaryAsync(q => q.Id, q => q.Nombre, ct);

        var candidatos = new List<CandidatoResponsable>();
        foreach (var u in usuarios)
        {
            var regla = await ReglaVisibilidad.CalcularAsync(_db, u.Id, ct);
            // Users whose visibility rule comes back empty are not candidates.
            if (!regla.HasValue) continue;

            var visibles = regla.Value.Item2;
            // Only requested companies this user can see, deduplicated and by id. A user who sees
            // none of them is left out.
            var suyas = empresaIds.Where(visibles.Contains)
                .Distinct()
                .OrderBy(i => i)
                .ToList();
            if (suyas.Count == 0) continue;

            candidatos.Add(new CandidatoResponsable(
                u.Id,
                Usuario.Mostrar(u.NombreUsuario, u.Nombre, u.Apellidos),
                u.EquipoId,
                u.EquipoId is { } equipo ? equipos.GetValueOrDefault(equipo) : null,
                suyas));
        }
        // Sorted by display name, ignoring case, with the id as tiebreaker.
        return candidatos
            .OrderBy(c => c.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(c => c.Id)
            .ToList();
    }

    /// <summary>
    /// Resumen de un cliente: cuántos pendientes abiertos y no pospuestos tiene,
    /// cuántos de ellos son de severidad alta y si ya se evaluaron todas las
    /// fuentes.
    /// </summary>
    public async Task<ResumenPendientes> ResumenAsync(
        int empresaId, DateOnly hoy, int? responsableId, CancellationToken ct)
    {
        var filtro = FiltroPendientes.Crear(null, null, null, default(SeveridadPendiente?), hoy);
        var lista = await _db.Pendientes.AsNoTracking()
            .Where(p => p.EmpresaId == empresaId
                && p.Estado == EstadoPendiente.Abierto
                && (responsableId == null || p.ResponsableId == responsableId))
            .ToListAsync(ct);
        var abiertos = lista
            .Where(p => filtro.Incluye(p) && !EstaPospuesto(p, hoy))
            .ToList();

        var fuentes = await _db.EvaluacionesPendientes.AsNoTracking()
            .Where(e => e.EmpresaId == empresaId)
            .Select(e => e.Fuente)
            .Distinct()
            .ToListAsync(ct);
        // True only when every source has at least one evaluation row, successful or not.
        var todas = MapaFuentes.Separar(FuentePendientes.Todas).All(fuentes.Contains);

        return new ResumenPendientes(abiertos.Count,
            abiertos.Count(p => p.Severidad == SeveridadPendiente.Alta), todas);
    }
}
