using System.Globalization;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Impuestos.Iva;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace DescargaXML.Core.Impuestos.Diot;

/// <summary>
/// Reparto del IVA de importación del mes entre los proveedores extranjeros de CONTPAQi.
/// </summary>
public sealed record RenglonReparto(
    int Id,
    string BaseContable,
    string CodigoProveedor,
    decimal Iva,
    ProveedorContable? Proveedor);

public sealed record EstadoReparto(
    decimal Saldo,
    IReadOnlyList<RenglonReparto> Renglones,
    IReadOnlyList<ProveedorContable> Disponibles,
    ContabilidadLeida Contabilidad)
{
    /// <summary>Sin reparto cargado: saldo cero, sin renglones ni base contable.</summary>
    public static readonly EstadoReparto Ninguno = new(0m, [], [], new ContabilidadLeida(EstadoContableDiot.SinBase, [], ""));

    public decimal Asignado => Renglones.Sum(r => r.Iva);
    public decimal Restante => Saldo - Asignado;
    /// <summary>
    /// This can be true without any over-assignment: the month's balance can drop after rows were
    /// saved, and then Restante goes negative.
    /// </summary>
    public bool Excede => Asignado > Saldo;
}

/// <summary>
/// El reparto del mes y su contabilidad, en un solo servicio: cargar, armar el estado,
/// guardar, cambiar y quitar renglones, con la misma base ante CONTPAQi que usa la pantalla.
/// </summary>
public sealed class ServicioRepartoImportacion
{
    private readonly AppDbContext _db;
    private readonly ServicioDeterminacionIva _determinacion;
    private readonly ILectorContabilidad _lector;
    private readonly IBasesContablesEmpresa _bases;
    private readonly TimeProvider _reloj;
    private readonly IMemoryCache _cache;

    public ServicioRepartoImportacion(
        AppDbContext db,
        ServicioDeterminacionIva determinacion,
        ILectorContabilidad lector,
        IBasesContablesEmpresa bases,
        TimeProvider reloj,
        IMemoryCache cache)
    {
        _db = db;
        _determinacion = determinacion;
        _lector = lector;
        _bases = bases;
        _reloj = reloj;
        _cache = cache;
    }

    /// <summary>La contabilidad de la empresa: proveedores y avisos de cada base.</summary>
    public async Task<ContabilidadLeida> LeerContabilidadAsync(int empresaId, CancellationToken ct)
    {
        var empresa = await _db.Empresas.AsNoTracking().FirstAsync(e => e.Id == empresaId, ct);
        if (!empresa.TieneAdd)
        {
            return new ContabilidadLeida(EstadoContableDiot.SinBase, Array.Empty<ProveedorContable>(), null, null);
        }
        // pidiendo las bases de la empresa sola: la DIOT no necesita el mapa de líneas DID/DIVA.
        BasesDeEmpresa bases;
        try
        {
            bases = await _bases.ObtenerAsync(empresa, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure while listing the bases is not cached and carries no notices.
            return new ContabilidadLeida(EstadoContableDiot.Error, Array.Empty<ProveedorContable>(), ex.Message, null);
        }
        var avisos = AvisoBaseContable.De(empresa, bases);
        var activas = bases.Vigentes;
        if (activas.Count == 0)
        {
            return new ContabilidadLeida(EstadoContableDiot.SinBase, Array.Empty<ProveedorContable>(), null, avisos);
        }
        // la clave depende de las bases leídas: si la configuración o las carpetas cambian, se relee.
        var clave = $"reparto:contabilidad-error:{empresaId}:{string.Join(",", activas)}";
        // Only failed reads are cached, under this key, for VigenciaFalla. Successful reads hit
        // CONTPAQi every time, so a fixed configuration shows up at once.
        if (_cache.TryGetValue<ContabilidadLeida>(clave, out var enCache) && enCache is not null)
        {
            // Notices are rebuilt from the bases read just now, so a cached failure never brings
            // back old notices.
            return enCache with { AvisosBases = avisos };
        }
        try
        {
            var proveedores = await _lector.ProveedoresAsync(activas, ct);
            // A null from the reader means no base, and this result is not cached.
            return proveedores is null
                ? new ContabilidadLeida(EstadoContableDiot.SinBase, Array.Empty<ProveedorContable>(), null, avisos)
                : new ContabilidadLeida(EstadoContableDiot.Leida, proveedores, null, avisos);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var leida = new ContabilidadLeida(EstadoContableDiot.Error, Array.Empty<ProveedorContable>(), ex.Message, avisos);
            _cache.Set(clave, leida, VigenciaFalla);
            return leida;
        }
    }

    /// <summary>
    /// El reparto del mes, sin tocar la contabilidad.
    /// </summary>
    public Task<List<RepartoImportacionDiot>> CargarAsync(
        int empresaId, int anio, int mes, CancellationToken ct) =>
        _db.RepartosImportacionDiot.AsNoTracking()
            .Where(r => r.EmpresaId == empresaId && r.Anio == anio && r.Mes == mes)
            .OrderBy(r => r.CodigoProveedor)
            .ToListAsync(ct);

    /// <summary>El reparto armado: renglones (cruzados con su proveedor), lo disponible y la contabilidad.</summary>
    public async Task<EstadoReparto> ObtenerAsync(
        int empresaId, int anio, int mes,
        DescargaXML.Core.Impuestos.Iva.ResultadoDeterminacion det,
        CancellationToken ct)
    {
        var conta = await LeerContabilidadAsync(empresaId, ct);
        var filas = await CargarAsync(empresaId, anio, mes, ct);
        // Proveedor stays null when the saved supplier is no longer foreign or active, or when the
        // books could not be read. The row still counts toward Asignado.
        var renglones = filas.Select(f => new RenglonReparto(
            f.Id,
            f.BaseContable,
            f.CodigoProveedor,
            f.Iva,
            conta.Proveedores.FirstOrDefault(p =>
                p.Base == f.BaseContable && p.Codigo == f.CodigoProveedor && p.Extranjero && !p.Baja)))
            .ToList();
        // Suppliers already in the split are left out so none is offered twice.
        var disponibles = conta.Proveedores
            .Where(p => p.Extranjero && !p.Baja
                && !filas.Any(f => f.BaseContable == p.Base && f.CodigoProveedor == p.Codigo))
            .OrderBy(p => p.NombreExtranjero ?? p.Codigo, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return new EstadoReparto(ArmadorDiot.IvaImportacion(det), renglones, disponibles, conta);
    }

    /// <summary>
    /// Agrega el proveedor o mueve su IVA, comprobando contra el saldo ya guardado (otro admin
    /// pudo agregar renglones mientras tanto), con el reloj del servidor.
    /// </summary>
    public async Task GuardarAsync(
        int empresaId, int anio, int mes,
        string baseContable,
        string codigo,
        decimal iva,
        int? usuarioId,
        CancellationToken ct)
    {
        // A closed month is refused before anything is read or validated.
        await ExigirAbiertoAsync(empresaId, anio, mes, ct);
        // Rounding happens before the zero check, so 0.004 becomes 0.00 and is rejected, and 1.005
        // becomes 1.01.
        iva = Math.Round(iva, 2, MidpointRounding.AwayFromZero);
        if (iva <= 0)
        {
            throw new ArgumentException("El IVA asignado debe ser mayor que cero.");
        }

        // se valida contra la contabilidad vigente al guardar.
        var conta = await LeerContabilidadAsync(empresaId, ct);
        // An unreadable CONTPAQi blocks saving. With no base the supplier list is empty, so the
        // next check rejects the supplier.
        if (conta.Estado == EstadoContableDiot.Error)
        {
            throw new InvalidOperationException("No se pudo leer CONTPAQi: " + conta.Error);
        }
        if (conta.Proveedores.FirstOrDefault(p =>
                p.Base == baseContable && p.Codigo == codigo && p.Extranjero && !p.Baja) is null)
        {
            throw new ArgumentException("Elige un proveedor extranjero activo de CONTPAQi.");
        }

        var det = await _determinacion.ObtenerAsync(empresaId, anio, mes, ct);
        var saldo = ArmadorDiot.IvaImportacion(det.Resultado);

        // leer-validar-escribir en una transacción serializable con SQL Server: si dos guardados
        // chocan, uno gana y el otro sale por bloqueo mutuo; otros proveedores no la exigen.
        var aislamiento = _db.Database.ProviderName?.Contains("SqlServer", StringComparison.OrdinalIgnoreCase) == true
            ? System.Data.IsolationLevel.Serializable
            : System.Data.IsolationLevel.Unspecified;
        try
        {
            // If anything throws before the commit, disposing the transaction rolls it back and no
            // row is written.
            await using var tx = await _db.Database.BeginTransactionAsync(aislamiento, ct);
            var filas = await _db.RepartosImportacionDiot
                .Where(r => r.EmpresaId == empresaId && r.Anio == anio && r.Mes == mes)
                .ToListAsync(ct);
            var fila = filas.FirstOrDefault(r => r.BaseContable == baseContable && r.CodigoProveedor == codigo);
            // The row being edited is left out of the sum so its new amount replaces the old one.
            // With a balance of 1000 and rows A=600 and B=300, changing B to 400 gives 1000 and is
            // accepted, while 401 is rejected.
            var total = filas.Where(r => r != fila).Sum(r => r.Iva) + iva;
            // A total equal to the balance is allowed; only going over it is refused.
            if (total > saldo)
            {
                throw new ArgumentException(
                    $"Con este monto repartirías {Dinero(total)} y el IVA de importación del mes es {Dinero(saldo)}.");
            }
            if (fila is null)
            {
                fila = new RepartoImportacionDiot
                {
                    EmpresaId = empresaId,
                    Anio = anio,
                    Mes = mes,
                    BaseContable = baseContable,
                    CodigoProveedor = codigo,
                };
                _db.RepartosImportacionDiot.Add(fila);
            }
            fila.Iva = iva;
            fila.ModificadoPorId = usuarioId;
            // Uses the injected server clock in UTC, not the client's time.
            fila.ModificadoUtc = _reloj.GetUtcNow().UtcDateTime;
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch (Exception ex) when (EsBloqueoMutuo(ex))
        {
            throw new InvalidOperationException(MensajeBloqueoMutuo, ex);
        }
    }

    /// <summary>Indica si la excepción (o alguna interna) es un bloqueo mutuo de SQL Server.</summary>
    internal static bool EsBloqueoMutuo(Exception ex)
    {
        // The SqlException can arrive wrapped, so the whole inner chain is searched.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is Microsoft.Data.SqlClient.SqlException { Number: 1205 })
            {
                return true;
            }
        }
        return false;
    }

    internal const string MensajeBloqueoMutuo =
        "Otro reparto del mes se guardó al mismo tiempo. Vuelve a cargar la página y revisa el saldo antes de intentarlo otra vez.";

    /// <summary>Devuelve el proveedor a la lista de disponibles.</summary>
    public async Task QuitarAsync(
        int empresaId, int anio, int mes, int id,
        int? usuarioId,
        CancellationToken ct)
    {
        await ExigirAbiertoAsync(empresaId, anio, mes, ct);
        // Filtering by company and month stops an id from another month being removed. Removal
        // skips the balance check because it only lowers the total.
        var fila = await _db.RepartosImportacionDiot
            .FirstOrDefaultAsync(r => r.Id == id && r.EmpresaId == empresaId && r.Anio == anio && r.Mes == mes, ct)
            ?? throw new InvalidOperationException("Ese proveedor ya no está en el reparto del mes.");
        _db.RepartosImportacionDiot.Remove(fila);
        await _db.SaveChangesAsync(ct);
    }

    private async Task ExigirAbiertoAsync(int empresaId, int anio, int mes, CancellationToken ct)
    {
        if (await _determinacion.CierreVigenteAsync(empresaId, anio, mes, ct, false) is not null)
        {
            throw new MesCerradoException("El mes está cerrado; pide a un administrador que lo reabra para cambiar el reparto.");
        }
    }

    /// <summary>
    /// Formats with es-MX grouping, so 1234.5 becomes "$1,234.50".
    /// </summary>
    private static string Dinero(decimal v) => "$" + v.ToString("N2", CultureInfo.GetCultureInfo("es-MX"));

    public static readonly TimeSpan VigenciaFalla = TimeSpan.FromMinutes(5);
}
