/*
 * Builds payroll journal entries from a batch of payroll receipts in memory, and collects the
 * receipts it cannot post as rejections with their reasons and missing items. Armar validates each
 * receipt through ValidarRecibo, groups the valid ones by payment date and employer registration,
 * and cuts each group into chunks of at most 200 for ArmarPoliza. ArmarPoliza feeds perceptions,
 * other payments and deductions into three Acumulado instances, resolving each account by
 * department first through CuentaDe. It then requires the entry to balance and every non-zero line
 * and the net to have an account. A failing chunk rejects all its receipts at once; every line,
 * net and entry id comes from the supplied nuevoGuid.
 */
using System.Globalization;
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Arma, sin tocar el sistema contable, las pólizas de un lote de recibos de nómina.
/// Las cuentas, por clave y por departamento, las trae la petición ya leídas.
/// </summary>
/// <remarks>
/// Las percepciones y los otros pagos van al cargo y las deducciones al haber.
/// El neto va al haber de la obligación de nómina en la provisión o del banco en el pago directo.
/// Las líneas se acumulan por clave, cuenta y segmento, con el listado de los UUID
/// que las integran.
/// </remarks>
public static class ArmadorNomina
{
    #region Constantes

    /// <summary>
    /// Recibos a lo sumo por póliza.
    /// </summary>
    public const int MaximoRecibosPorPoliza = 200;

    /// <summary>
    /// Reason texts used in rejections; when a chunk lacks several things, the distinct reasons
    /// collected by AgregarMotivo are joined with "; ".
    /// </summary>
    public const string MotivoEligaBanco = "elige el banco";
    public const string MotivoSinCuenta =
        "faltan cuentas en la petición para las claves de la nómina; se listan todas";
    public const string MotivoNoCuadra =
        "la póliza de nómina no cuadra: percepciones más otros pagos no igualan deducciones más neto; no se ajusta";
    public const string MotivoFormaNomina =
        "la nómina solo se arma como provisión o como pago directo";
    public const string MotivoNoEsNomina = "el CFDI no es de tipo N (nómina)";
    public const string MotivoCancelado = "el recibo está cancelado";
    public const string MotivoMoneda = "la nómina solo se arma en MXN";
    public const string MotivoSinFechaPago = "el recibo no trae fecha de pago";

    #region Descripciones

    /// <summary>
    /// Prefixes of the default entry concept, followed by the date as dd/MM/yyyy and, when there is
    /// one, " REG. PAT. " plus the registration.
    /// </summary>
    public const string PrefijoConcepto = "PROVISIÓN DE NÓMINA";
    public const string PrefijoConceptoPago = "PAGO DE NÓMINA";

    /// <summary>
    /// Nombre con que se agrupan los recibos sin departamento.
    /// </summary>
    public const string NombreSinDepartamento = "(sin departamento)";

    /// <summary>
    /// Texto con que se nombra un departamento vacío en los faltantes.
    /// </summary>
    private const string SinDepartamento = "sin departamento";

    #endregion Descripciones

    #endregion Constantes

    #region Armado

    /// <summary>
    /// Arma las pólizas del lote y acumula en las rechazadas los recibos que no hay
    /// cómo contabilizar. Jamás lanza por un recibo malo. Solo arma
    /// <see cref="FormaPoliza.Provision"/> y <see cref="FormaPoliza.PagoDirecto"/>.
    /// </summary>
    /// <param name="recibos">Los recibos ya filtrados.</param>
    /// <param name="peticion">
    /// La petición del usuario. La cuenta de banco sale de <c>CodigoBanco</c>.
    /// </param>
    /// <param name="forma">
    /// <see cref="FormaPoliza.Provision"/> lleva el neto a la obligación de nómina;
    /// <see cref="FormaPoliza.PagoDirecto"/> lo lleva al banco.
    /// </param>
    /// <param name="monedaCuenta">Moneda de cada cuenta de entrada.</param>
    /// <param name="nuevoGuid">De dónde sacar los identificadores de cada línea y póliza.</param>
    public static ResultadoArmado Armar(
        IReadOnlyList<ReciboNomina> recibos,
        PeticionPoliza peticion,
        FormaPoliza forma,
        IReadOnlyDictionary<string, string> monedaCuenta,
        Func<Guid> nuevoGuid)
    {
        // Null arguments throw, whereas a bad receipt only ends up in the rejected list.
        ArgumentNullException.ThrowIfNull(recibos);
        ArgumentNullException.ThrowIfNull(peticion);
        ArgumentNullException.ThrowIfNull(monedaCuenta);
        ArgumentNullException.ThrowIfNull(nuevoGuid);

        List<PolizaArmada> armadas = [];
        List<PolizaRechazada> rechazadas = [];

        // Any other form rejects every receipt one by one with the same reason and builds nothing;
        // an empty batch returns two empty lists.
        if (forma != FormaPoliza.Provision && forma != FormaPoliza.PagoDirecto)
        {
            foreach (ReciboNomina r in recibos)
            {
                rechazadas.Add(new(
                    [Uuid(r.Cfdi)],
                    MotivoFormaNomina,
                    [new("forma", MotivoFormaNomina)]));
            }
            return new(armadas, rechazadas);
        }

        // Cada recibo se valida aparte y sin tocar al resto; el lote se parte por
        // fecha de pago y registro patronal antes de partirse en pólizas.
        List<(ReciboNomina R, DateTime Fecha, string Registro)> buenos = [];
        foreach (ReciboNomina r in recibos)
        {
            // A null result means the receipt passed every check.
            ArmadoComun.Fallo? mal = ValidarRecibo(r);
            if (mal is not null)
            {
                rechazadas.Add(new(
                    [Uuid(r.Cfdi)],
                    mal.Motivo,
                    mal.Faltantes));
                continue;
            }
            // Validation already guaranteed a payment date, so the null-forgiving Value holds;
            // Date drops the time so receipts paid the same day share an entry, and an empty
            // registration groups receipts that carry none.
            buenos.Add((r, FechaDePago(r)!.Value.Date, RegistroDe(r)));
        }

        // Groups come out by date, then by registration in ordinal order, so the output order does
        // not depend on input order; receipts keep their input order inside each group.
        foreach (IGrouping<(DateTime Fecha, string Registro), (ReciboNomina R, DateTime Fecha, string Registro)> corte in buenos
            .GroupBy(v => (v.Fecha, v.Registro))
            .OrderBy(g => g.Key.Fecha)
            .ThenBy(g => g.Key.Registro, StringComparer.Ordinal))
        {
            List<ReciboNomina> lote = [.. corte.Select(v => v.R)];
            // Example: a group of 450 receipts gives starts 0, 200 and 400, hence chunks of 200,
            // 200 and 50.
            for (var desde = 0; desde < lote.Count; desde += MaximoRecibosPorPoliza)
            {
                List<ReciboNomina> parte = lote.GetRange(
                    desde, Math.Min(MaximoRecibosPorPoliza, lote.Count - desde));
                ArmadoComun.Res<PolizaArmada> armado = ArmarPoliza(
                    parte, corte.Key.Fecha, corte.Key.Registro, peticion, forma, nuevoGuid);

                // A failed chunk rejects the UUIDs of all its receipts, even if only one lacked an
                // account; the other chunks of the same group are still built.
                if (armado.Error is { } error)
                {
                    rechazadas.Add(new(
                        [.. parte.Select(r => Uuid(r.Cfdi))], error.Motivo, error.Faltantes));
                    continue;
                }
                armadas.Add(armado.Valor!);
            }
        }

        return new(armadas, rechazadas);
    }

    private static ArmadoComun.Res<PolizaArmada> ArmarPoliza(
        IReadOnlyList<ReciboNomina> recibos,
        DateTime fecha,
        string registro,
        PeticionPoliza p,
        FormaPoliza forma,
        Func<Guid> nuevoGuid)
    {
        bool pago = forma == FormaPoliza.PagoDirecto;
        // Department accounts are re-read from the request for every chunk, with department keys
        // normalized to match the receipts.
        Dictionary<string, Dictionary<string, CuentaPedida>> porDepto = CuentasPorDepartamento(p);
        // Perceptions and other payments accumulate as charges in the expense role, deductions as
        // credits in the payroll obligation role.
        Acumulado percepciones = new(PapelContable.Gasto, true);
        Acumulado otrosPagos = new(PapelContable.Gasto, true);
        Acumulado deducciones = new(PapelContable.ObligacionNomina, false);
        // The net is the sum of the CFDI totals, which ValidarRecibo already checked against each
        // receipt's own items.
        decimal neto = 0m;
        List<string> uuids = new(recibos.Count);

        foreach (ReciboNomina recibo in recibos)
        {
            string uuid = Uuid(recibo.Cfdi);
            string? depto = NormalizarDepartamento(recibo.Nomina.Empleado.Departamento);
            uuids.Add(uuid);

            foreach (PercepcionNomina percepcion in recibo.Nomina.Percepciones)
            {
                // The prefix keeps equal type codes of different sections apart, so "P:001" and
                // "D:001" are different keys with different account lookups.
                string clave = "P:" + percepcion.TipoPercepcion.Trim();
                percepciones.Sumar(clave, percepcion.Concepto, percepcion.Importe, uuid,
                    CuentaDe(p, porDepto, clave, depto), depto);
            }
            foreach (OtroPagoNomina otro in recibo.Nomina.OtrosPagos)
            {
                string clave = "O:" + otro.TipoOtroPago.Trim();
                otrosPagos.Sumar(clave, otro.Concepto, otro.Importe, uuid,
                    CuentaDe(p, porDepto, clave, depto), depto);
            }
            foreach (DeduccionNomina deduccion in recibo.Nomina.Deducciones)
            {
                string clave = "D:" + deduccion.TipoDeduccion.Trim();
                deducciones.Sumar(clave, deduccion.Concepto, deduccion.Importe, uuid,
                    CuentaDe(p, porDepto, clave, depto), depto);
            }
            neto += recibo.Cfdi.Total;
        }

        // Exact decimal comparison with no rounding or adjustment. Example: perceptions 10,000
        // plus other payments 200 against deductions 1,500 plus net 8,700 gives 10,200 on both
        // sides and passes; any difference rejects the whole chunk.
        decimal cargos = percepciones.Total + otrosPagos.Total;
        decimal abonos = deducciones.Total + neto;
        if (cargos != abonos)
        {
            return ArmadoComun.Res<PolizaArmada>.Mal(new ArmadoComun.Fallo(MotivoNoCuadra, []));
        }

        // Lines whose accumulated amount is zero are dropped only after the balance check; order
        // is perceptions, other payments, deductions, each in the order their keys first appeared.
        List<Linea> lineas = [.. percepciones.Lineas
            .Concat(otrosPagos.Lineas)
            .Concat(deducciones.Lineas)
            .Where(l => l.Importe != 0m)];

        List<FaltanteContabilizacion> faltantes = [];
        List<string> motivos = [];
        // When the key has department accounts in the request, one missing item is listed per
        // department that had no account (a null department is shown as "sin departamento");
        // otherwise a single item covers the key.
        foreach (Linea linea in lineas.Where(l => l.Codigo is null))
        {
            if (porDepto.TryGetValue(linea.Clave, out Dictionary<string, CuentaPedida>? cuentasDepto)
                && cuentasDepto.Count > 0)
            {
                foreach (string? depto in linea.DeptosSinCuenta)
                {
                    faltantes.Add(new(
                        $"cuenta de {linea.Clave} ({linea.Concepto}) del departamento {depto ?? SinDepartamento}",
                        "la petición no la trae y el recibo tiene importe en esa clave; no se supone"));
                }
            }
            else
            {
                faltantes.Add(new(
                    $"cuenta de {linea.Clave} ({linea.Concepto})",
                    "la petición no la trae y el recibo tiene importe en esa clave; no se supone"));
            }
            // The reason is added once however many lines lack an account.
            AgregarMotivo(motivos, MotivoSinCuenta);
        }

        // For direct payment the request's CodigoBanco wins, falling back to the account for the
        // bank role; a provision has no bank.
        string? banco = pago
            ? ArmadoComun.Limpia(p.CodigoBanco) ?? ArmadoComun.Codigo(p, PapelContable.Banco)
            : null;
        PapelContable papelNeto = pago ? PapelContable.Banco : PapelContable.ObligacionNomina;
        string? codigoNeto = pago ? banco : ArmadoComun.Codigo(p, PapelContable.ObligacionNomina);

        // A missing net account only matters when the net is not zero.
        if (neto != 0m && codigoNeto is null)
        {
            if (pago)
            {
                AgregarMotivo(motivos, MotivoEligaBanco);
                faltantes.Add(new(
                    "banco",
                    "la petición no trae banco y Cuentas no tiene cuenta de banco; no se supone"));
            }
            else
            {
                AgregarMotivo(motivos, MotivoSinCuenta);
                faltantes.Add(new(
                    "cuenta de " + ArmadoComun.NombrePapel(PapelContable.ObligacionNomina),
                    "la petición no la trae y el neto de la nómina va a esa cuenta; no se supone"));
            }
        }

        // Every missing item is gathered before failing, so one rejection lists all of them.
        if (faltantes.Count > 0)
        {
            return ArmadoComun.Res<PolizaArmada>.Mal(
                new ArmadoComun.Fallo(string.Join("; ", motivos), faltantes));
        }

        // A concept given in the request replaces the default one; either way it is cut to 100
        // characters, while the movement legend is always "NOMINA" plus the date.
        string concepto = ArmadoComun.Limpia(p.Concepto) ?? ConceptoPorDefecto(fecha, registro, pago);
        concepto = ArmadoComun.Recortar(concepto, 100);
        string leyenda = "NOMINA " + fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        // One extra slot for the net line.
        List<MovimientoArmado> movimientos = new(lineas.Count + 1);
        foreach (Linea linea in lineas)
        {
            // Each line becomes a movement with its own id, its concept cut to 100 characters, and
            // the UUIDs of the receipts that fed it.
            movimientos.Add(new MovimientoArmado(
                linea.Papel, linea.Codigo, linea.Cargo, linea.Importe, 0m, leyenda,
                ArmadoComun.Recortar(linea.Concepto, 100), linea.Segmento, nuevoGuid(), fecha,
                linea.Uuids, []));
        }
        // The net goes as a single credit line to the bank or payroll obligation, with the entry
        // concept, no segment and every UUID of the chunk.
        if (neto != 0m)
        {
            movimientos.Add(new MovimientoArmado(
                papelNeto, codigoNeto, false, neto, 0m, leyenda, concepto, null, nuevoGuid(), fecha,
                uuids, []));
        }

        List<FaltanteContabilizacion> avisos = [];
        // Direct-payment entries carry a notice that they leave without a bank document.
        if (pago)
        {
            avisos.Add(new(
                "documento bancario (EG/CH)",
                "el armado no recibe el documento de muestra de Bancos; la póliza sale sin EG/CH"));
        }

        // The entry id is drawn after the line and net ids, so a sequential nuevoGuid yields ids
        // in that order.
        return ArmadoComun.Res<PolizaArmada>.Ok(new PolizaArmada(
            fecha, p.TipoPoliza, concepto, nuevoGuid(), forma, banco, uuids, movimientos,
            [], [], null, [], null, avisos, DepartamentosDe(recibos)));
    }

    private static string ConceptoPorDefecto(DateTime fecha, string registro, bool pago)
    {
        string concepto = (pago ? PrefijoConceptoPago : PrefijoConcepto) + " "
            + fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        // With an empty registration the default concept is just the prefix and date, e.g. "PAGO
        // DE NÓMINA dd/MM/yyyy".
        return registro.Length != 0 ? concepto + " REG. PAT. " + registro : concepto;
    }

    private static void AgregarMotivo(List<string> motivos, string motivo)
    {
        // Keeps each reason once, in order of first appearance.
        if (!motivos.Contains(motivo))
        {
            motivos.Add(motivo);
        }
    }

    #endregion Armado

    #region Validación

    /// <summary>
    /// Checks run in this order and the first failure is returned: type N, not cancelled, MXN, a
    /// payment date, and items adding up to the total.
    /// </summary>
    private static ArmadoComun.Fallo? ValidarRecibo(ReciboNomina r)
    {
        DescargaXML.Core.Dominio.CfdiDescargado cfdi = r.Cfdi;
        string tipo = ArmadoComun.Tipo(cfdi);
        if (tipo != "N")
        {
            return new(
                MotivoNoEsNomina,
                [new("tipo de comprobante", $"el CFDI es tipo {tipo}")]);
        }
        if (cfdi.EsCancelado)
        {
            return new(MotivoCancelado, []);
        }
        string moneda = ArmadoComun.MonedaDe(cfdi);
        if (moneda != "MXN")
        {
            return new(
                MotivoMoneda,
                [new("moneda", $"el recibo está en {moneda}; no se convierte")]);
        }
        if (FechaDePago(r) is null)
        {
            return new(
                MotivoSinFechaPago,
                [new("fecha de pago", "el complemento no la trae")]);
        }

        // Percepciones más otros pagos menos deducciones deben dar el total del recibo,
        // al centavo.
        decimal percepciones = r.Nomina.Percepciones.Sum(pc => pc.ImporteGravado + pc.ImporteExento);
        decimal otrosPagos = r.Nomina.OtrosPagos.Sum(o => o.Importe);
        decimal deducciones = r.Nomina.Deducciones.Sum(d => d.Importe);
        // Both sides are rounded to two decimals. Example: perceptions 5,000 plus other payments 0
        // minus deductions 750 gives 4,250.00 and passes against a total of 4,250; a difference of
        // one cent fails.
        if (Math.Round(percepciones + otrosPagos - deducciones, 2) != Math.Round(cfdi.Total, 2))
        {
            string uuid = Uuid(cfdi);
            return new(
                $"el recibo {uuid} no cuadra: percepciones {Importe(percepciones)} + otros pagos {Importe(otrosPagos)} − deducciones {Importe(deducciones)} ≠ total {Importe(cfdi.Total)}",
                [new("total del recibo", "percepciones, otros pagos y deducciones no suman el total; no se ajusta")]);
        }

        return null;
    }

    private static string Importe(decimal valor)
        => valor.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The payroll complement's date is preferred over the CFDI's.
    /// </summary>
    private static DateTime? FechaDePago(ReciboNomina r)
        => r.Nomina.FechaPago ?? r.Cfdi.FechaPago;

    /// <summary>
    /// The complement's registration is tried first, then the CFDI's; the empty result keeps
    /// receipts without one in a shared group and drops the suffix from the default concept.
    /// </summary>
    private static string RegistroDe(ReciboNomina r)
        => ArmadoComun.Limpia(r.Nomina.RegistroPatronal)
            ?? ArmadoComun.Limpia(r.Cfdi.RegistroPatronal)
            ?? "";

    private static string Uuid(DescargaXML.Core.Dominio.CfdiDescargado c)
        => c.Uuid.Trim();

    #endregion Validación

    #region Departamentos

    /// <summary>
    /// El departamento recortado y en mayúsculas; nulo si viene vacío.
    /// </summary>
    public static string? NormalizarDepartamento(string? departamento)
    {
        // Example: " ventas " becomes "VENTAS"; null, empty or blank input gives null.
        string? limpio = departamento?.Trim();
        return string.IsNullOrEmpty(limpio) ? null : limpio.ToUpperInvariant();
    }

    /// <summary>
    /// Blank department names are skipped; if two names normalize alike, the later one overwrites
    /// the earlier. Keys by clave are not normalized and compare ordinally.
    /// </summary>
    private static Dictionary<string, Dictionary<string, CuentaPedida>> CuentasPorDepartamento(PeticionPoliza p)
    {
        Dictionary<string, Dictionary<string, CuentaPedida>> porClave = new(StringComparer.Ordinal);
        if (p.CuentasNominaPorDepartamento is null)
        {
            return porClave;
        }
        foreach ((string clave, IReadOnlyDictionary<string, CuentaPedida> deptos) in p.CuentasNominaPorDepartamento)
        {
            foreach ((string depto, CuentaPedida cuenta) in deptos)
            {
                string? normalizado = NormalizarDepartamento(depto);
                if (normalizado is null)
                {
                    continue;
                }
                if (!porClave.TryGetValue(clave, out Dictionary<string, CuentaPedida>? cuentas))
                {
                    cuentas = new(StringComparer.Ordinal);
                    porClave[clave] = cuentas;
                }
                cuentas[normalizado] = cuenta;
            }
        }
        return porClave;
    }

    private static CuentaPedida? CuentaDe(
        PeticionPoliza p,
        Dictionary<string, Dictionary<string, CuentaPedida>> porDepto,
        string clave,
        string? depto)
    {
        // A department account wins; otherwise the general account for the key is used, and null
        // results when neither exists or the receipt has no department and no general account.
        if (depto is not null
            && porDepto.TryGetValue(clave, out Dictionary<string, CuentaPedida>? cuentas)
            && cuentas.TryGetValue(depto, out CuentaPedida? cuenta))
        {
            return cuenta;
        }
        return p.CuentasNomina?.GetValueOrDefault(clave);
    }

    private static IReadOnlyList<DepartamentoNomina>? DepartamentosDe(IReadOnlyList<ReciboNomina> recibos)
    {
        List<string?> deptos = [.. recibos.Select(r => NormalizarDepartamento(r.Nomina.Empleado.Departamento))];
        // Null when no receipt has a department. Otherwise receipts are counted per department,
        // those without one under NombreSinDepartamento; e.g. VENTAS, none, VENTAS gives "(sin
        // departamento)" 1 then "VENTAS" 2, since '(' sorts before letters ordinally.
        if (deptos.All(n => n is null))
        {
            return null;
        }
        return [.. deptos
            .GroupBy(n => n ?? NombreSinDepartamento)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new DepartamentoNomina(g.Key, g.Count()))];
    }

    #endregion Departamentos

    #region Acumulación

    /// <summary>
    /// One accumulated entry line; only Importe and the two lists change after construction.
    /// </summary>
    private sealed class Linea
    {
        public Linea(string clave, string concepto, PapelContable papel, bool cargo, string? codigo, string? segmento)
        {
            Clave = clave;
            Concepto = concepto;
            Papel = papel;
            Cargo = cargo;
            Codigo = codigo;
            Segmento = segmento;
        }

        public string Clave { get; }
        public string Concepto { get; }
        public PapelContable Papel { get; }
        public bool Cargo { get; }
        public string? Codigo { get; }
        public string? Segmento { get; }
        public decimal Importe { get; set; }
        public List<string> Uuids { get; } = [];
        /// <summary>
        /// Departments, null included, of non-zero items that reached this line without an account
        /// code.
        /// </summary>
        public List<string?> DeptosSinCuenta { get; } = [];
    }

    /// <summary>
    /// Acumula las líneas de un lado de la póliza por clave, cuenta y segmento.
    /// </summary>
    private sealed class Acumulado
    {
        private readonly PapelContable _papel;
        private readonly bool _cargo;
        /// <summary>
        /// The key includes code and segment, so one key whose departments map to different
        /// accounts splits into separate lines, while departments sharing an account merge into
        /// one.
        /// </summary>
        private readonly Dictionary<(string Clave, string? Codigo, string? Segmento), Linea> _porLlave = [];
        private readonly List<Linea> _lineas = [];

        public Acumulado(PapelContable papel, bool cargo)
        {
            _papel = papel;
            _cargo = cargo;
        }

        public IReadOnlyList<Linea> Lineas => _lineas;

        /// <summary>
        /// Counts every line, including zero ones and those without an account, so the balance
        /// check sees all amounts.
        /// </summary>
        public decimal Total => _lineas.Sum(l => l.Importe);

        public void Sumar(string clave, string concepto, decimal importe, string uuid, CuentaPedida? cuenta, string? depto)
        {
            string? codigo = ArmadoComun.Limpia(cuenta?.Codigo);
            // A segment is kept only when there is a code; an account with a blank code lands in
            // the same line as no account.
            string? segmento = codigo is null ? null : ArmadoComun.Limpia(cuenta?.Segmento);
            (string, string?, string?) llave = (clave, codigo, segmento);
            if (!_porLlave.TryGetValue(llave, out Linea? linea))
            {
                // The concept of the first item that creates the key is kept; later items with
                // other concepts only add their amounts.
                linea = new Linea(clave, concepto.Trim(), _papel, _cargo, codigo, segmento);
                _porLlave[llave] = linea;
                _lineas.Add(linea);
            }
            // The amount is added before the zero check, so a zero item still creates its line but
            // records no UUID or department.
            linea.Importe += importe;
            if (importe == 0m)
            {
                return;
            }
            if (!linea.Uuids.Contains(uuid))
            {
                linea.Uuids.Add(uuid);
            }
            // Departments are tracked only for lines that have no code, to list them later as
            // missing.
            if (codigo is null && !linea.DeptosSinCuenta.Contains(depto))
            {
                linea.DeptosSinCuenta.Add(depto);
            }
        }
    }

    #endregion Acumulación
}
