using Microsoft.Data.SqlClient;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Saldos al corte de las cuentas: el saldo histórico (<c>SaldoAcumulado</c>)
/// y los cargos y abonos de cada año solicitado.
/// </summary>
public sealed record SaldosAlCorteContable(
    IReadOnlyList<SaldoAlCorteContable> Saldos,
    IReadOnlyList<SaldoCuentaContable> CargosYAbonos);

/// <summary>
/// Una página de movimientos de una cuenta en un rango de periodos, con el
/// total para paginar.
/// </summary>
public sealed record PaginaMovimientosContables(
    IReadOnlyList<MovimientoContable> Movimientos,
    int Total);

/// <summary>Monto total de movimientos de un año/periodo contable de la cuadratura.</summary>
public sealed record MovimientoCuadrePeriodo(
    string Base,
    int Anio,
    int Periodo,
    int Movimientos,
    decimal Neto);

/// <summary>Conteo de pólizas contables vigentes de un año/periodo.</summary>
public sealed record ConteoPolizasPeriodo(string Base, int Anio, int Periodo, int Polizas);

/// <summary>
/// Lectura del DALRIREN contable (las bases '... CONT'): el espejo contable de la
/// factura por su UUID, los catálogos, los saldos y los movimientos. Solo
/// lectura: ningún método escribe.
///
/// Salvo <see cref="PolizasAsync"/>, cada consulta trae una implementación por
/// omisión que no lee nada y devuelve un resultado vacío (o <c>null</c> donde
/// el contrato distingue una lectura imposible).
/// </summary>
public interface ILectorContabilidad
{
    /// <summary>
    /// Pólizas y movimientos de las bases indicadas, con un UUID.
    /// <c>null</c> cuando la lectura no fue posible.
    /// </summary>
    Task<IReadOnlyList<PolizaCfdi>?> PolizasAsync(
        IReadOnlyList<string> basesContables, CancellationToken ct);

    /// <summary>
    /// Solo las pólizas de los UUID pedidos (sin distinguir mayúsculas).
    /// Es una conveniencia sobre <see cref="PolizasAsync"/>: trae todas las
    /// pólizas y filtra en memoria. <c>null</c> cuando
    /// <see cref="PolizasAsync"/> devuelve <c>null</c>.
    /// </summary>
    public async Task<IReadOnlyList<PolizaCfdi>?> PolizasDeUuidsAsync(
        IReadOnlyList<string> basesContables,
        IReadOnlyCollection<string> uuids,
        CancellationToken ct)
    {
        // Every voucher from the given bases is read first and filtered only afterwards, so this
        // costs as much as a full PolizasAsync call however few UUIDs are requested. An
        // implementation that overrides PolizasAsync changes what this method sees, because the
        // filter has no data source of its own.
        var polizas = await PolizasAsync(basesContables, ct);
        // Null means the read was impossible, and it is passed through unchanged. Turning it into
        // an empty list would make a failed read look like "no voucher carries these UUIDs", and
        // the contract keeps those two cases apart.
        if (polizas is null) return null;
        // OrdinalIgnoreCase matches UUIDs whatever their letter case, without depending on
        // culture. For example, a request for "ABC-1" matches a voucher whose Uuid is "abc-1".
        // Duplicate UUIDs in the request collapse into one entry, so they never duplicate vouchers
        // in the result. An empty request gives an empty list, not null, as long as the read
        // succeeded. Building the set once keeps each voucher's check a hash lookup rather than a
        // scan of the request.
        var pedidos = new HashSet<string>(uuids, StringComparer.OrdinalIgnoreCase);
        // The result keeps the order PolizasAsync returned. Several vouchers that share one UUID
        // all come back, once each. ToList runs the filter immediately, so the caller gets a
        // finished list and not a query that would run again on each enumeration.
        return polizas.Where(p => pedidos.Contains(p.Uuid)).ToList();
    }

    /// <summary>
    /// Las bases "... CONT" de la empresa del DALRIREN indicada.
    /// <c>null</c> si no se pudieron detectar.
    /// </summary>
    Task<IReadOnlyList<string>?> DetectarBasesAsync(
        string guidEmpresaDalriren, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<string>?>(null);

    /// <summary>Todas las empresas contables disponibles.</summary>
    Task<IReadOnlyList<EmpresaContable>> ListarEmpresasContablesAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<EmpresaContable>>([]);

    /// <summary>El GUID contable guardado en la base indicada.</summary>
    Task<ResultadoGuidContable> LeerGuidContableAsync(string alias, CancellationToken ct)
        => Task.FromResult(new ResultadoGuidContable(EstadoGuidContable.NoExiste, null));

    /// <summary>La identidad de la base contable indicada.</summary>
    Task<IdentidadBaseContable> LeerIdentidadAsync(string alias, CancellationToken ct)
        => Task.FromResult(IdentidadBaseContable.SinLectura(EstadoIdentidadBase.NoExiste));

    /// <summary>
    /// Los proveedores contables de las bases indicadas.
    /// <c>null</c> = lectura imposible. Lista vacía = base alcanzable sin
    /// proveedores.
    /// </summary>
    Task<IReadOnlyList<ProveedorContable>?> ProveedoresAsync(
        IReadOnlyList<string> basesContables, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<ProveedorContable>?>(null);

    /// <summary>
    /// El catálogo de cuentas contables de una base para el cruce: sus
    /// ejercicios y sus cuentas.
    /// </summary>
    Task<CatalogoCruceContable> CatalogoCruceAsync(string alias, CancellationToken ct)
        => Task.FromResult(new CatalogoCruceContable(
            alias, null, null, Array.Empty<EjercicioContable>(), Array.Empty<CuentaCruceContable>(), 0));

    /// <summary>
    /// Saldos iniciales, cargos y abonos de las cuentas <paramref name="idsCuenta"/>
    /// en los ejercicios <paramref name="idsEjercicio"/>.
    /// </summary>
    Task<IReadOnlyList<SaldoCuentaContable>> SaldosCuentasAsync(
        string alias,
        IReadOnlyCollection<int> idsCuenta,
        IReadOnlyCollection<int> idsEjercicio,
        CancellationToken ct)
        => Task.FromResult<IReadOnlyList<SaldoCuentaContable>>([]);

    /// <summary>Movimientos de las cuentas indicadas en los periodos indicados.</summary>
    Task<IReadOnlyList<MovimientoContable>> MovimientosAsync(
        string alias,
        IReadOnlyCollection<PeriodoContable> periodos,
        IReadOnlyCollection<int> idsCuenta,
        CancellationToken ct)
        => Task.FromResult<IReadOnlyList<MovimientoContable>>([]);

    /// <summary>De las pólizas indicadas, las que tienen un movimiento de banco.</summary>
    Task<IReadOnlySet<int>> PolizasConBancoAsync(
        string alias, IReadOnlyCollection<int> idsPoliza, CancellationToken ct)
        => Task.FromResult<IReadOnlySet<int>>(new HashSet<int>());

    /// <summary>Los UUID registrados en las pólizas de los periodos indicados.</summary>
    Task<IReadOnlyList<UuidPolizaContable>> UuidsPolizasAsync(
        string alias, IReadOnlyCollection<PeriodoContable> periodos, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<UuidPolizaContable>>([]);

    /// <summary>Las pólizas de los UUID pedidos, con su identificador.</summary>
    Task<IReadOnlyList<PolizaCfdiConId>> PolizasDeUuidsConIdAsync(
        IReadOnlyList<string> basesContables,
        IReadOnlyCollection<string> uuids,
        CancellationToken ct)
        => Task.FromResult<IReadOnlyList<PolizaCfdiConId>>([]);

    /// <summary>Los movimientos de las pólizas indicadas.</summary>
    Task<IReadOnlyList<MovimientoContable>> MovimientosDePolizasAsync(
        string alias, IReadOnlyCollection<int> idsPoliza, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<MovimientoContable>>([]);

    /// <summary>
    /// Movimientos contables paginados de una cuenta entre dos periodos:
    /// se omiten <paramref name="omitir"/> filas y se toman
    /// <paramref name="tomar"/>; <c>Total</c> es el número de filas del rango.
    /// </summary>
    Task<PaginaMovimientosContables> MovimientosDeCuentaAsync(
        string alias,
        int idCuenta,
        PeriodoContable desde,
        PeriodoContable hasta,
        int omitir,
        int tomar,
        CancellationToken ct)
        => Task.FromResult(new PaginaMovimientosContables(Array.Empty<MovimientoContable>(), 0));
    /// <summary>
    /// Totales de movimientos del cuadre de periodos de <paramref name="anio"/>,
    /// agrupados por periodo contable.
    /// </summary>
    Task<IReadOnlyList<MovimientoCuadrePeriodo>> MovimientosCuadreAsync(
        string alias, int anio, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<MovimientoCuadrePeriodo>>([]);

    /// <summary>
    /// Conteo de pólizas contables vigentes por periodo de los años
    /// <paramref name="anios"/>.
    /// </summary>
    Task<IReadOnlyList<ConteoPolizasPeriodo>> ConteoPolizasPorPeriodoAsync(
        string alias,
        IReadOnlyCollection<int> anios,
        CancellationToken ct)
        => Task.FromResult<IReadOnlyList<ConteoPolizasPeriodo>>([]);

    /// <summary>
    /// Padrón contable de una base: personas, clientes y proveedores.
    /// </summary>
    Task<PadronContable> PadronContableAsync(string alias, CancellationToken ct) =>
        Task.FromResult(new PadronContable(alias,
            Array.Empty<PersonaPadron>(), Array.Empty<ClientePadron>(), Array.Empty<ProveedorPadron>()));

    /// <summary>
    /// Catálogo de cuentas contables completo de una base, con sus ejercicios.
    /// Solo lectura.
    /// </summary>
    Task<CatalogoContableCompleto> CatalogoCompletoAsync(string alias, CancellationToken ct)
        => Task.FromResult(new CatalogoContableCompleto(
            alias, null, null, Array.Empty<EjercicioContable>(), Array.Empty<CuentaCatalogoContable>()));

    /// <summary>
    /// Saldos al corte de las cuentas <paramref name="idsCuenta"/> en el
    /// ejercicio <paramref name="anio"/>, más los cargos y abonos de los años
    /// <paramref name="aniosCargosYAbonos"/>.
    /// </summary>
    Task<SaldosAlCorteContable> SaldosAlCorteAsync(
        string alias, IReadOnlyCollection<int> idsCuenta, int anio,
        IReadOnlyCollection<int> aniosCargosYAbonos,
        CancellationToken ct)
        => Task.FromResult(new SaldosAlCorteContable(
            Array.Empty<SaldoAlCorteContable>(), Array.Empty<SaldoCuentaContable>()));

    /// <summary>Los tipos de póliza de una base.</summary>
    Task<IReadOnlyList<TipoPolizaContable>> TiposPolizasAsync(string alias, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<TipoPolizaContable>>([]);

    /// <summary>Las cuentas de banco de una base.</summary>
    Task<IReadOnlyList<CuentaBancoContable>> CuentasBancoAsync(string alias, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<CuentaBancoContable>>([]);

    /// <summary>Los documentos bancarios de una base.</summary>
    Task<IReadOnlyList<DocumentoBancarioMuestra>> DocumentosBancariosAsync(
        string alias, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<DocumentoBancarioMuestra>>([]);

    /// <summary>
    /// Los segmentos de negocio de una base. Solo lectura.
    /// </summary>
    Task<IReadOnlyList<SegmentoNegocioContable>> SegmentosNegocioAsync(
        string alias, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<SegmentoNegocioContable>>([]);
}
