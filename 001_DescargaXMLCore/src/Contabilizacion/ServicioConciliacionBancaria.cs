using Microsoft.EntityFrameworkCore;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Conciliación bancaria punto a punto. Coordina la validación del estado de cuenta, los
/// <see cref="CandidatoPago"/> extraídos de los CFDI descargados y los movimientos ya registrados, delega
/// en <see cref="ConciliadorBancario"/> y persiste la bancarización resultante.
/// </summary>
public sealed class ServicioConciliacionBancaria
{
    /// <summary>Tope de UUID que cabe en una conciliación; el mismo que fija el contrato.</summary>
    public const int MaximoUuidsPorMovimiento = 5;

    /// <summary>Longitud que el contrato admite en <c>MovimientoConciliacion.Descripcion</c>.</summary>
    public const int LongitudDescripcion = 200;

    /// <summary>Cuántos UUID admite la consulta de pólizas por lote.</summary>
    private const int TamanoLoteConsulta = 500;
    private readonly AppDbContext _db;
    private readonly ILectorContabilidad _lector;
    private readonly IBasesContablesEmpresa _bases;

    public ServicioConciliacionBancaria(AppDbContext db, ILectorContabilidad lector, IBasesContablesEmpresa bases)
    {
        _db = db;
        _lector = lector;
        _bases = bases;
    }

    /// <summary>
    /// Concilia el estado de cuenta contra CONTPAQi y persiste la bancarización. Si la extracción no cuadra
    /// el resultado llega con <see cref="ResultadoServicioConciliacion.Extraccion"/> sin
    /// <see cref="ResultadoServicioConciliacion.Conciliacion"/> y no se escribe nada.
    /// </summary>
    public async Task<ResultadoServicioConciliacion> ConciliarAsync(
        Empresa empresa, int usuarioId, string baseContable, EstadoCuentaExtraido estado,
        IReadOnlyDictionary<int, DecisionConciliacion>? decisiones, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(empresa);
        ArgumentNullException.ThrowIfNull(estado);

        string codigo = (estado.CodigoCuenta ?? string.Empty).Trim();
        string? alias = await BaseContableVigente.ResolverAsync(_bases, empresa, baseContable, ct);
        if (alias is null)
        {
            return Rechazo(null, codigo, "la base no es una contabilidad vigente de la empresa");
        }

        IReadOnlyList<CuentaBancoContable> cuentas = await _lector.CuentasBancoAsync(alias, ct);
        CuentaBancoContable? cuenta = cuentas.FirstOrDefault(c =>
            string.Equals((c.Codigo ?? string.Empty).Trim(), codigo, StringComparison.OrdinalIgnoreCase));
        if (cuenta is null)
        {
            return Rechazo(alias, codigo, $"la cuenta {codigo} no es una cuenta de banco de la contabilidad");
        }

        // Resolved before validation so that even a rejected extraction reports the account's
        // currency.
        string moneda = await MonedaDeAsync(alias, codigo, ct);

        ResultadoValidacionEstadoCuenta validacion = ValidadorEstadoCuenta.Validar(estado);
        if (!validacion.Valido)
        {
            return new ResultadoServicioConciliacion(
                alias, codigo, moneda, validacion, null, null, null,
                Array.Empty<string>(),
                "la extracción no cuadra; revisa la validación antes de conciliar");
        }

        // Una decisión con más de cinco UUID se rechaza entera, no se parte; el contrato manda 1-5.
        if (decisiones is not null)
        {
            // Only the first offending movement is named, and the whole call is rejected before
            // anything is read or saved.
            List<int> invalidas = decisiones
                .Where(kv => kv.Value.Uuids.Count > MaximoUuidsPorMovimiento)
                .Select(kv => kv.Key)
                .ToList();
            if (invalidas.Count > 0)
            {
                return new ResultadoServicioConciliacion(
                    alias, codigo, moneda, validacion, null, null, null,
                    Array.Empty<string>(),
                    $"la decisión del movimiento {invalidas[0]} trae más de {MaximoUuidsPorMovimiento} UUID");
            }
        }

        IReadOnlyList<CandidatoPago> candidatos = await CandidatosAsync(empresa, alias, moneda, estado.Anio, estado.Mes, ct);
        IReadOnlyList<MovimientoContable> movimientosRegistrados = await RegistradosAsync(alias, cuenta.IdCuenta, estado.Anio, estado.Mes, ct);

        ResultadoConciliacion resultado = ConciliadorBancario.Conciliar(
            estado, moneda, candidatos, movimientosRegistrados, decisiones);

        // Saved before reading the accounting balance, so a failure in SaldoAsync leaves the
        // conciliación stored and only adds an aviso.
        int idConciliacion = await GuardarAsync(empresa, usuarioId, alias, codigo, estado, resultado, ct);

        var avisos = new List<string>();
        SaldoConciliacion saldo = await SaldoAsync(alias, cuenta.IdCuenta, moneda, estado, resultado, avisos, ct);

        return new ResultadoServicioConciliacion(
            alias, codigo, moneda, validacion, resultado, idConciliacion, saldo,
            avisos.Concat(resultado.Avisos).ToList(), null);
    }

    /// <summary>
    /// Resuelve, por UUID, las conciliaciones que ya marcaron un UUID como conciliado contra el banco.
    /// <paramref name="uuids"/> llega como UUID en mayúsculas; el resultado se indexa igual. Un UUID
    /// conciliado varias veces se queda con la bancarización más reciente.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, ConciliadoEnBanco>> ConciliadosPorUuidAsync(
        int empresaId, string? baseContable, IReadOnlyCollection<string> uuids, CancellationToken ct)
    {
        var resultado = new Dictionary<string, ConciliadoEnBanco>(StringComparer.Ordinal);
        // Normalising here and again on each stored UUID makes the match ignore case and
        // surrounding spaces. Null or blank UUIDs are dropped, and an empty set returns without
        // querying.
        HashSet<string> buscados = uuids.Select(Norm).Where(u => u.Length > 0).ToHashSet(StringComparer.Ordinal);
        if (buscados.Count == 0)
            return resultado;

        // Estado is stored as the enum name through ToString() in RenglonDe, so this filter only
        // matches while that member keeps its name; renaming it stops older rows from being found.
        const string estadoConciliado = nameof(EstadoConciliacionMovimiento.Conciliado);
        var filas = await _db.MovimientosConciliacion.AsNoTracking()
            .Where(m => m.Conciliacion.EmpresaId == empresaId && m.Conciliacion.Base == baseContable
                        && m.Estado == estadoConciliado && m.Uuids != null)
            .Select(m => new { m.Uuids, m.Fecha, m.Conciliacion.CodigoCuenta, m.Conciliacion.FechaUtc })
            .ToListAsync(ct);

        var fechaDeCorte = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        foreach (var fila in filas)
        {
            foreach (string uuid in fila.Uuids!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string u = Norm(uuid);
                if (!buscados.Contains(u))
                    continue;
                // Keeps the bancarización with the latest FechaUtc; on a tie the row read first
                // wins, because an equal date is skipped.
                if (fechaDeCorte.TryGetValue(u, out DateTime vista) && vista >= fila.FechaUtc)
                    continue;
                fechaDeCorte[u] = fila.FechaUtc;
                resultado[u] = new ConciliadoEnBanco(fila.CodigoCuenta, DateOnly.FromDateTime(fila.Fecha));
            }
        }
        return resultado;
    }

    private async Task<string> MonedaDeAsync(string alias, string codigo, CancellationToken ct)
    {
        // La cuenta se concilia en su propia moneda; si el catálogo no la declara, en pesos.
        CuentaCatalogoContable? cuenta = (await _lector.CatalogoCompletoAsync(alias, ct)).Cuentas
            .FirstOrDefault(c => string.Equals((c.Codigo ?? string.Empty).Trim(), codigo, StringComparison.OrdinalIgnoreCase));

        string? moneda = cuenta?.MonedaSat?.Trim();
        return string.IsNullOrEmpty(moneda) ? "MXN" : moneda;
    }

    /// <summary>
    /// Los CFDI descargados que pudieron pagarse dentro del mes del corte. Se amplía la ventana por los
    /// dos extremos: para complementos, tres días antes y después del mes; para PUE, diez días antes y
    /// dos después. Se omiten los que ya llevan póliza.
    /// </summary>
    private async Task<IReadOnlyList<CandidatoPago>> CandidatosAsync(
        Empresa empresa, string alias, string monedaCuenta, int anio, int mes, CancellationToken ct)
    {
        // Mes must be 1-12, or the DateOnly constructor throws.
        DateOnly inicioMes = new(anio, mes, 1);
        // Last day of the month: for example 2024-02-29, 2025-03-31.
        DateOnly finMes = inicioMes.AddMonths(1).AddDays(-1);
        DateTime complementoDesde = inicioMes.AddDays(-3).ToDateTime(TimeOnly.MinValue);
        // The upper bound is exclusive and FechaPago carries a time, so finMes+4 at midnight takes
        // every payment through the whole day finMes+3. For March that admits payments up to April
        // 3 at 23:59.
        DateTime complementoHasta = finMes.AddDays(4).ToDateTime(TimeOnly.MinValue);
        DateTime pueDesde = inicioMes.AddDays(-10).ToDateTime(TimeOnly.MinValue);
        // Exclusive bound at finMes+3, so PUE invoices dated through the whole day finMes+2 enter,
        // matching the check in ConstruirCandidato.
        DateTime pueHasta = finMes.AddDays(3).ToDateTime(TimeOnly.MinValue);

        // A CFDI enters through either window, whatever its type; ConstruirCandidato applies the
        // window that belongs to its type and drops the rest.
        List<CfdiDescargado> filas = await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresa.Id && !c.EsCancelado
                && ((c.FechaPago != null && c.FechaPago >= complementoDesde && c.FechaPago < complementoHasta)
                    || (c.Fecha >= pueDesde && c.Fecha < pueHasta)))
            .ToListAsync(ct);

        HashSet<string> conPoliza = await UuidsConPolizaAsync(
            alias, filas.Select(f => Norm(f.Uuid)).Distinct().ToList(), ct);

        var candidatos = new List<CandidatoPago>();
        foreach (CfdiDescargado f in filas)
        {
            if (conPoliza.Contains(Norm(f.Uuid)))
            {
                continue;
            }

            CandidatoPago? candidato = ConstruirCandidato(f, empresa.Rfc!, monedaCuenta, inicioMes, finMes);
            if (candidato is not null)
            {
                candidatos.Add(candidato);
            }
        }

        // DistinctBy keeps the first CFDI seen for each UUID. Sorting by date and then by ordinal
        // UUID gives the conciliador the same order on every run.
        return candidatos.DistinctBy(c => c.Uuid).OrderBy(c => c.Fecha).ThenBy(c => c.Uuid, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Los UUID que ya llevan póliza en el alias; sus candidatos se omiten.
    /// </summary>
    private async Task<HashSet<string>> UuidsConPolizaAsync(string alias, IReadOnlyList<string> uuids, CancellationToken ct)
    {
        var resultado = new HashSet<string>(StringComparer.Ordinal);
        // Blank UUIDs are never sent, and with none left no query is made. Each call carries at
        // most 500.
        foreach (string[] lote in uuids.Where(u => u.Length > 0).Chunk(TamanoLoteConsulta))
        {
            IReadOnlyList<PolizaCfdiConId> polizas = await _lector.PolizasDeUuidsConIdAsync(new[] { alias }, lote, ct);
            foreach (PolizaCfdiConId p in polizas)
            {
                // Normalised so it compares with the keys built by Norm in CandidatosAsync.
                resultado.Add(Norm(p.Poliza.Uuid));
            }
        }
        return resultado;
    }

    private static CandidatoPago? ConstruirCandidato(
        CfdiDescargado c, string rfcEmpresa, string monedaCuenta, DateOnly inicioMes, DateOnly finMes)
    {
        bool emitido = Igual(c.RfcEmisor, rfcEmpresa);
        bool recibido = Igual(c.RfcReceptor, rfcEmpresa);
        // Both true is a CFDI issued to the company itself, and both false belongs to neither
        // side; in both cases the bank direction can't be decided, so there is no candidate. A
        // blank Rfc on the company falls here for every CFDI, because Igual never matches a blank
        // value.
        if (emitido == recibido)
        {
            return null;
        }

        string? tipo = ArmadoComun.Tipo(c);
        if (tipo == "P")
        {
            if (c.FechaPago is not { } fechaPago)
            {
                return null;
            }

            DateOnly fecha = DateOnly.FromDateTime(fechaPago);
            // Same edges as the query window: from three days before the month through three days
            // after it, counted in whole days.
            if (fecha < inicioMes.AddDays(-3) || fecha > finMes.AddDays(3))
            {
                return null;
            }

            bool cargo = recibido; // pagamos nosotros cuando el comprobante es recibido
            return new CandidatoPago(Norm(c.Uuid), TipoPagoCfdi.Complemento,
                cargo ? SentidoMovimientoBanco.Cargo : SentidoMovimientoBanco.Abono,
                fecha, ImporteComplemento(c, monedaCuenta),
                (emitido ? c.RfcReceptor : c.RfcEmisor)?.Trim() ?? string.Empty,
                emitido ? c.NombreReceptor : c.NombreEmisor);
        }

        if (tipo is "I" or "E" && string.Equals(c.MetodoPago?.Trim(), "PUE", StringComparison.OrdinalIgnoreCase))
        {
            DateOnly fecha = DateOnly.FromDateTime(c.Fecha);
            if (fecha < inicioMes.AddDays(-10) || fecha > finMes.AddDays(2))
            {
                return null;
            }

            // Un I recibido y un E emitido son cargo en el banco; el I emitido y el E recibido, abono.
            bool cargo = (tipo == "I") == recibido;
            return new CandidatoPago(Norm(c.Uuid), TipoPagoCfdi.Pue,
                cargo ? SentidoMovimientoBanco.Cargo : SentidoMovimientoBanco.Abono,
                fecha, ImporteFactura(c, monedaCuenta),
                (recibido ? c.RfcEmisor : c.RfcReceptor)?.Trim() ?? string.Empty,
                recibido ? c.NombreEmisor : c.NombreReceptor);
        }

        return null;
    }

    /// <summary>
    /// El importe del complemento expresado en la moneda de la cuenta. En una cuenta en pesos se usa el
    /// pagado en MXN que declara el complemento; en otra moneda, el importe del pago sólo vale cuando el
    /// pago está en esa misma moneda y entonces se compara sin convertir.
    /// </summary>
    private static decimal? ImporteComplemento(CfdiDescargado c, string monedaCuenta)
    {
        if (EsMxn(monedaCuenta))
        {
            return c.PagoMontoMxn;
        }

        // A payment without a currency never matches, because Igual is false on a blank value.
        return Igual(c.PagoMoneda, monedaCuenta) ? c.PagoMonto : null;
    }

    /// <summary>
    /// El total de la factura expresado en la moneda de la cuenta: en pesos convierte lo que vino en
    /// otra moneda con el tipo de cambio declarado; en otra moneda lo usa sólo si el CFDI también lo está.
    /// </summary>
    private static decimal? ImporteFactura(CfdiDescargado c, string monedaCuenta)
    {
        string? monedaCfdi = c.Moneda?.Trim();
        if (EsMxn(monedaCuenta))
        {
            // A CFDI without Moneda is taken as pesos.
            if (string.IsNullOrEmpty(monedaCfdi) || EsMxn(monedaCfdi))
            {
                return c.Total;
            }

            // Without a declared TipoCambio there is no importe in pesos. Example: Total 10.25
            // with TipoCambio 17.5 gives 179.375, which rounds to 179.38.
            return c.TipoCambio is { } tc ? Math.Round(c.Total * tc, 2, MidpointRounding.AwayFromZero) : null;
        }

        return Igual(monedaCfdi, monedaCuenta) ? c.Total : null;
    }

    /// <summary>
    /// Lo ya registrado en la cuenta en el mes anterior al corte, el del corte y el siguiente; en
    /// diciembre se incluye también el periodo 13.
    /// </summary>
    private async Task<IReadOnlyList<MovimientoContable>> RegistradosAsync(
        string alias, int idCuenta, int anio, int mes, CancellationToken ct)
    {
        DateOnly inicio = new(anio, mes, 1);
        // For January 2025 this asks for 2024-12, 2024-13, 2025-01 and 2025-02; December brings
        // the period 13 of its year.
        List<PeriodoContable> periodos = new[] { inicio.AddMonths(-1), inicio, inicio.AddMonths(1) }
            .SelectMany(PeriodosDelMes)
            .Distinct()
            .ToList();
        return await _lector.MovimientosAsync(alias, periodos, new[] { idCuenta }, ct);
    }

    private static IEnumerable<PeriodoContable> PeriodosDelMes(DateOnly mes)
    {
        yield return new PeriodoContable(mes.Year, mes.Month);
        if (mes.Month == 12)
        {
            yield return new PeriodoContable(mes.Year, 13);
        }
    }

    /// <summary>
    /// Sustituye la bancarización previa del mismo corte por la nueva y devuelve su id. Borra los
    /// renglones a mano antes que las conciliaciones anteriores.
    /// </summary>
    private async Task<int> GuardarAsync(
        Empresa empresa, int usuarioId, string alias, string codigo, EstadoCuentaExtraido estado,
        ResultadoConciliacion resultado, CancellationToken ct)
    {
        // ExecuteDeleteAsync runs immediately against the database, outside the change tracker.
        // The transaction makes the deletes and the insert land together. Leaving the block
        // without CommitAsync rolls them back, and the previous bancarización stays.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        List<int> anteriores = await _db.ConciliacionesBancarias.AsNoTracking()
            .Where(c => c.EmpresaId == empresa.Id && c.Base == alias && c.CodigoCuenta == codigo
                        && c.Anio == estado.Anio && c.Mes == estado.Mes)
            .Select(c => c.Id)
            .ToListAsync(ct);

        if (anteriores.Count > 0)
        {
            // The renglones go first so the parent delete never leaves renglones pointing at a
            // conciliación that no longer exists.
            await _db.MovimientosConciliacion.Where(m => anteriores.Contains(m.ConciliacionId)).ExecuteDeleteAsync(ct);
            await _db.ConciliacionesBancarias.Where(c => anteriores.Contains(c.Id)).ExecuteDeleteAsync(ct);
        }

        var nueva = new ConciliacionBancaria
        {
            EmpresaId = empresa.Id,
            Base = alias,
            CodigoCuenta = codigo,
            Anio = estado.Anio,
            Mes = estado.Mes,
            SaldoInicial = Redondeo(estado.SaldoInicial),
            SaldoFinal = Redondeo(estado.SaldoFinal),
            UsuarioId = usuarioId,
            FechaUtc = DateTime.UtcNow,
            Movimientos = resultado.Movimientos.Select(RenglonDe).ToList(),
        };

        _db.ConciliacionesBancarias.Add(nueva);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        return nueva.Id;
    }

    private static MovimientoConciliacion RenglonDe(MovimientoConciliado m) => new()
    {
        Renglon = m.Indice,
        Fecha = m.Movimiento.Fecha.ToDateTime(TimeOnly.MinValue),
        Descripcion = Recortar(m.Movimiento.Descripcion ?? string.Empty),
        EsCargo = m.Movimiento.Sentido == SentidoMovimientoBanco.Cargo,
        Importe = Redondeo(m.Movimiento.Importe),
        Estado = m.Estado.ToString(),
        Uuids = m.Uuids.Count == 0 ? null : string.Join(',', m.Uuids.Select(u => u.ToUpperInvariant())),
        IdPoliza = m.Poliza?.IdPoliza,
    };

    /// <summary>
    /// El saldo contable al corte y la diferencia contra el banco, ya explicada. Si la cuenta no está en
    /// pesos no se compara con el saldo contable: se avisa y no se fabrica la cifra.
    /// </summary>
    private async Task<SaldoConciliacion> SaldoAsync(
        string alias, int idCuenta, string moneda, EstadoCuentaExtraido estado,
        ResultadoConciliacion resultado, List<string> avisos, CancellationToken ct)
    {
        decimal final = Redondeo(estado.SaldoFinal);
        ExplicacionDiferencia explicacion = Explicar(resultado);

        decimal? contable = null;
        if (!EsMxn(moneda))
        {
            avisos.Add($"La cuenta está en {moneda} y el saldo contable de CONTPAQi está en pesos; no se compara con el saldo contable.");
            return new SaldoConciliacion(null, final, null, explicacion);
        }

        try
        {
            var saldos = await _lector.SaldosAlCorteAsync(alias, new[] { idCuenta }, estado.Anio, Array.Empty<int>(), ct);
            SaldoAlCorteContable? saldo = saldos.Saldos.FirstOrDefault(s => s.IdCuenta == idCuenta);
            if (saldo is null)
            {
                avisos.Add($"La cuenta no tiene saldo en el ejercicio {estado.Anio}; no se compara con el saldo contable.");
            }
            else
            {
                // Corte a fin de mes; en diciembre se toma el periodo 13.
                int periodoCorte = estado.Mes == 12 ? 13 : estado.Mes;
                // The December cut reads period 13, so it includes the year-end entries.
                contable = Redondeo(saldo.SaldoAlPeriodo(periodoCorte));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            avisos.Add("No se pudo leer el saldo contable al cierre; la conciliación se guardó sin esa comparación.");
        }

        // Difference is bank minus accounting. For example, 1500.00 - 1200.50 gives 299.50. It
        // stays null whenever the accounting balance could not be read.
        return new SaldoConciliacion(contable, final, contable is null ? null : Redondeo(final - contable.Value), explicacion);
    }

    /// <summary>
    /// Los cuatro importes que explican la diferencia: los movimientos sin soporte por sentido y los
    /// pagos sin movimiento por sentido.
    /// </summary>
    private static ExplicacionDiferencia Explicar(ResultadoConciliacion r)
    {
        List<MovimientoConciliado> sinSoporte = r.Movimientos.Where(m => m.Estado == EstadoConciliacionMovimiento.SinSoporte).ToList();

        decimal abonos = sinSoporte.Where(m => m.Movimiento.Sentido == SentidoMovimientoBanco.Abono).Sum(m => m.Movimiento.Importe);
        decimal cargos = sinSoporte.Where(m => m.Movimiento.Sentido == SentidoMovimientoBanco.Cargo).Sum(m => m.Movimiento.Importe);
        decimal registrados = r.PagosSinMovimiento.Where(p => p.Sentido == SentidoMovimientoBanco.Cargo).Sum(p => p.ImporteEnMonedaCuenta!.Value);
        decimal noRegistrados = r.PagosSinMovimiento.Where(p => p.Sentido == SentidoMovimientoBanco.Abono).Sum(p => p.ImporteEnMonedaCuenta!.Value);

        return new ExplicacionDiferencia(Redondeo(abonos), Redondeo(cargos), Redondeo(registrados), Redondeo(noRegistrados));
    }

    private static ResultadoServicioConciliacion Rechazo(string? alias, string codigo, string motivo) =>
        new(alias, codigo, null, null, null, null, null, Array.Empty<string>(), motivo);

    private static bool EsMxn(string? moneda) =>
        string.Equals(moneda?.Trim(), "MXN", StringComparison.OrdinalIgnoreCase);

    private static bool Igual(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(a);

    private static string Norm(string? valor) => (valor ?? string.Empty).Trim().ToUpperInvariant();

    private static string Recortar(string texto)
    {
        if (texto.Length <= LongitudDescripcion)
        {
            return texto;
        }

        // Keeps the first 200 characters, the length the contract admits.
        return texto[..LongitudDescripcion];
    }

    /// <summary>
    /// AwayFromZero: 2.345 becomes 2.35 and -2.345 becomes -2.35, where banker's rounding would
    /// give 2.34.
    /// </summary>
    private static decimal Redondeo(decimal valor) => Math.Round(valor, 2, MidpointRounding.AwayFromZero);
}
