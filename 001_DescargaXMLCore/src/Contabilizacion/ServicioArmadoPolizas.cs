using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Arma las pólizas de una <see cref="PeticionPolizas"/>. Es el único punto que junta todo:
/// lee la base y el XML, llama a los armadores y al cuadre, y traduce los faltantes al motivo
/// que la herramienta devuelve.
/// </summary>
/// <remarks>
/// <para>
/// El servicio no decide nada: obedece. Si falta un dato para una póliza, esa póliza no sale;
/// el resto sí. Las pólizas de un lote son independientes entre sí — que la segunda falle no
/// tumba a las demás.
/// </para>
/// </remarks>
public sealed class ServicioArmadoPolizas
{
    /// <summary>Máximo de pólizas por llamada de la herramienta. Un alcance acotado: al rebasarlo se rechaza todo.</summary>
    public const int MaximoPolizas = 200;

    /// <summary>La base pedida no se resolvió: sin ella no hay póliza posible.</summary>
    public const string MotivoBaseNoVigente = "la base no es una contabilidad vigente de la empresa";

    /// <summary>El XML no está o no se pudo leer.</summary>
    public const string MotivoSinXml = "no se pudo leer el XML";

    /// <summary>No se pudo decidir la forma de contabilizar.</summary>
    public const string MotivoSinForma = "falta la forma de contabilizar";

    /// <summary>Los traslados no llevan pólizas.</summary>
    public const string MotivoTraslado = "los traslados (T) no se contabilizan";

    /// <summary>Una póliza sin CFDI no se arma: UUID siempre.</summary>
    public const string MotivoSinUuid = "la póliza no trae CFDI";

    /// <summary>La póliza agrupada no cuadra: cargos y abonos difieren.</summary>
    public const string MotivoErrorCuadre = "error interno de cuadre";

    private const string MotivoNominaMezclada =
        "la póliza de nómina solo lleva recibos tipo N; quita los demás CFDI";

    private const string MotivoUnUuid =
        "la póliza de un CFDI lleva exactamente un UUID (las de nómina pueden llevar varios)";

    private const string MotivoSinNodo = "el complemento de pago no trae nodos de pago";

    private const string MotivoSinComplementoNomina = "el XML no trae complemento de nómina";

    /// <summary>RFC genéricos de público en general y del extranjero.</summary>
    private static readonly string[] RfcGenericos = ["XAXX010101000", "XEXX010101000"];

    /// <summary>Tamaño del lote de la consulta por UUID: más grande la sentencia revienta contra el límite de parámetros.</summary>
    private const int TamanoLoteConsulta = 500;

    private readonly AppDbContext _db;
    private readonly ILectorContabilidad _lector;
    private readonly IBasesContablesEmpresa _bases;
    private readonly PrecedentesContables _precedentes;
    private readonly IAlmacenArchivos _almacen;

    /// <summary>Motivo de un UUID pedido que no está entre los CFDI de la empresa.</summary>
    public static string MotivoNoExiste(string uuid) =>
        "el CFDI " + uuid + " no existe en la base de la empresa";

    /// <summary>Motivo de un CFDI que ya tiene póliza en la contabilidad.</summary>
    public static string MotivoYaTienePoliza(PolizaCfdi poliza) =>
        $"ya tiene la póliza {poliza.TipoPoliza} {poliza.Folio} de {poliza.PeriodoTexto}";

    public ServicioArmadoPolizas(
        AppDbContext db,
        ILectorContabilidad lector,
        IBasesContablesEmpresa bases,
        PrecedentesContables precedentes,
        IAlmacenArchivos almacen)
    {
        _db = db;
        _lector = lector;
        _bases = bases;
        _precedentes = precedentes;
        _almacen = almacen;
    }

    /// <summary>
    /// Arma las pólizas y devuelve las que se pueden escribir y las que no, cada una con su motivo.
    /// </summary>
    public async Task<ResultadoArmado> ArmarAsync(PeticionPolizas peticion, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(peticion);

        // An oversized request is rejected whole before anything is read.
        if (peticion.Polizas.Count > MaximoPolizas)
        {
            return RechazarTodas(peticion,
                $"la petición trae {peticion.Polizas.Count} pólizas; el máximo es {MaximoPolizas} por llamada: parte el lote",
                "pólizas por llamada");
        }

        var empresa = await _db.Empresas.AsNoTracking().FirstOrDefaultAsync(e => e.Id == peticion.EmpresaId, ct);
        if (empresa is null)
        {
            return RechazarTodas(peticion, "la empresa no existe", "empresa");
        }

        // La base se resuelve antes de consultar nada (premisa 6): todo lo demás se lee en ella.
        var alias = await BaseContableVigente.ResolverAsync(_bases, empresa, peticion.Base, ct);
        if (alias is null)
        {
            return RechazarTodas(peticion, MotivoBaseNoVigente, "base contable");
        }

        var pedidos = await CargarCfdisAsync(
            empresa.Id, peticion.Polizas.SelectMany(p => p.Uuids), ct);

        // También las facturas que liquidan los pagos del lote y que no vienen en la petición:
        // sin ellas el pago no se puede armar.
        var extras = await CargarFacturasDeComplementosAsync(empresa.Id, pedidos.Values, ct);

        // Requested CFDI go in first. TryAdd keeps them if a complement invoice shares a UUID.
        var todos = new Dictionary<string, CfdiDescargado>(pedidos, StringComparer.OrdinalIgnoreCase);
        foreach (var (uuid, cfdi) in extras)
        {
            todos.TryAdd(uuid, cfdi);
        }

        var rechazos = new List<PolizaRechazada>();
        // Plans are built from the requested CFDI only. Invoices added through a payment
        // complement are read as data but never get a plan of their own.
        var planes = Planear(peticion, pedidos, rechazos);
        if (planes.Count == 0)
        {
            // With no plans left, the ledger reads are skipped.
            return new ResultadoArmado(Array.Empty<PolizaArmada>(), rechazos);
        }

        var lote = await LeerLoteAsync(empresa, alias, planes, todos, ct);

        // Se arma cada plan; la provisión y el pago del mismo CFDI quedan en una sola unidad
        // para validarse juntos.
        var unidades = new List<IReadOnlyList<PolizaArmada>>();
        foreach (var plan in planes)
        {
            var r = plan.Nomina
                ? await ArmarNominaAsync(plan, lote, ct)
                : await ArmarCfdiAsync(plan, lote, ct);

            // Build rejections are collected before validation so none are lost when an entry
            // fails later.
            rechazos.AddRange(r.Rechazadas);

            // Una provisión y un pago del mismo CFDI se rechazan juntos: sin la otra
            // póliza de ese CFDI, esta entraría sola. Así, si una falla, las dos salen
            // rechazadas con la misma causa.
            if (EsParejaProvisionYPago(plan, r))
            {
                unidades.Add(r.Polizas);
            }
            else
            {
                // Every other entry becomes its own unit, so one failing entry does not take the
                // others with it.
                unidades.AddRange(r.Polizas.Select<PolizaArmada, IReadOnlyList<PolizaArmada>>(p => [p]));
            }
        }

        var contexto = new ContextoValidacionPolizas(
            empresa.Id,
            empresa.Rfc,
            lote.Todos.Values.ToList(),
            lote.Catalogo,
            lote.Proveedores,
            lote.Existentes
                .Where(pc => !lote.DocumentosSolo.Contains(Norm(pc.Poliza.Uuid))).ToList(),
            new HashSet<string>(RfcGenericos, StringComparer.OrdinalIgnoreCase),
            lote.Segmentos);

        var armado = ValidarUnidades(unidades, contexto);
        rechazos.AddRange(armado.Rechazadas);

        // Se agrupa lo que ya se validó y se cuadra lo agrupado.
        var polizas = AgrupadorPolizas.Agrupar(armado.Polizas, peticion.Agrupacion, peticion.Movimientos, NuevoGuid);

        // El cuadre se revisa ya armado y después de agrupar, sobre la póliza que va a salir.
        var cuadradas = new List<PolizaArmada>(polizas.Count);
        foreach (var poliza in polizas)
        {
            var cargos = poliza.Movimientos.Where(m => m.Cargo).Sum(m => m.Importe);
            var abonos = poliza.Movimientos.Where(m => !m.Cargo).Sum(m => m.Importe);
            // Each side is rounded to cents before comparing, so 100.004 and 100.001 both become
            // 100.00 and pass. decimal.Round defaults to rounding half to even, which turns 0.125
            // into 0.12.
            if (decimal.Round(cargos, 2) != decimal.Round(abonos, 2))
            {
                rechazos.Add(new PolizaRechazada(poliza.Uuids.ToList(), MotivoErrorCuadre,
                [new FaltanteContabilizacion("cuadre", $"cargos {cargos:0.00}, abonos {abonos:0.00}")]));
                continue;
            }

            cuadradas.Add(poliza);
        }

        return new ResultadoArmado(cuadradas, rechazos);
    }

    /// <summary>
    /// Una provisión y un pago del mismo CFDI: dos pólizas sueltas. Son las únicas que se
    /// rechazan juntas — su cuadre entre sí depende de la otra.
    /// </summary>
    private static bool EsParejaProvisionYPago(Plan plan, ResultadoArmado armado) =>
        !plan.Nomina &&
        ArmadoComun.Tipo(plan.Cfdis[0]) is "I" or "E" &&
        armado.Polizas.Count == 2;

    /// <summary>
    /// Valida cada unidad de pólizas armada y conserva las que cumplen. Las validaciones
    /// son puras y corren sobre lo que se va a escribir, no sobre la base después de
    /// escribir — así una falla no deja nada adentro y la regla de todo o nada se cumple
    /// sin transacción.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="unidades"/> es lo que salió del armado para cada situación: una póliza
    /// suelta, o dos cuando es la pareja de provisión y pago. El cuadre se revisa después de
    /// agrupar, cuando se sabe lo que se va a escribir.
    /// </para>
    /// <para>
    /// Si una pareja no cumple, se rechazan las dos, como el armado: la que aprueba
    /// las reglas no se escribe, y dejar la otra no ayudaría en nada.
    /// </para>
    /// </remarks>
    private static ResultadoArmado ValidarUnidades(IEnumerable<IReadOnlyList<PolizaArmada>> unidades, ContextoValidacionPolizas contexto)
    {
        var buenas = new List<PolizaArmada>();
        var malas = new List<PolizaRechazada>();

        foreach (var unidad in unidades)
        {
            var validacion = ValidadorPolizas.Validar(unidad, contexto);
            if (validacion.Rechazadas.Count == 0)
            {
                buenas.AddRange(validacion.Polizas);
                continue;
            }

            // A single entry's rejections pass through unchanged.
            if (unidad.Count == 1)
            {
                malas.AddRange(validacion.Rechazadas);
                continue;
            }

            // The pair comes back as a single rejection. It carries the union of its UUIDs, the
            // distinct reasons joined by "; ", and the combined missing data.
            var uuids = unidad.SelectMany(p => p.Uuids).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var motivo = string.Join("; ", validacion.Rechazadas.Select(r => r.Motivo).Distinct());
            var faltantes = validacion.Rechazadas.SelectMany(r => r.Faltantes).Distinct().ToList();

            // Only one entry of the pair broke a rule. The extra note explains why the approved
            // one is withheld too. For example, with two entries and one rejected, 1 < 2.
            if (validacion.Rechazadas.Count < unidad.Count)
            {
                faltantes.Add(new FaltanteContabilizacion(
                    "provisión y pago", MotivoParejaRechazada));
            }

            malas.Add(new PolizaRechazada(uuids, motivo, faltantes));
        }

        return new ResultadoArmado(buenas, malas);
    }

    /// <summary>Aviso de que la provisión y el pago del mismo CFDI salen o caen juntos.</summary>
    public const string MotivoParejaRechazada =
        "la provisión y el pago del mismo CFDI se rechazan juntos; esta póliza no sale sin la otra";

    /// <summary>
    /// Los CFDI del lote, con sus relaciones. Los UUID que no están en la base no vienen en
    /// el resultado; la planeación los rechaza uno por uno.
    /// </summary>
    private async Task<Dictionary<string, CfdiDescargado>> CargarCfdisAsync(
        int empresaId, IEnumerable<string> uuids, CancellationToken ct)
    {
        var resultado = new Dictionary<string, CfdiDescargado>(StringComparer.OrdinalIgnoreCase);

        // UUIDs are normalized, blanks dropped and duplicates removed, then split into groups of
        // 500. Each query's parameter list stays within that size.
        foreach (var lote in uuids.Select(Norm).Where(u => u.Length > 0).Distinct().Chunk(TamanoLoteConsulta))
        {
            var encontrados = await _db.Cfdis
                .Include(c => c.Relaciones)
                .Where(c => c.EmpresaId == empresaId && lote.Contains(c.Uuid))
                .ToListAsync(ct);

            foreach (var cfdi in encontrados)
            {
                // Entries are keyed by normalized UUID, and the first row found wins.
                resultado.TryAdd(Norm(cfdi.Uuid), cfdi);
            }
        }

        return resultado;
    }

    /// <summary>
    /// Los CFDI de las facturas que los pagos del lote liquidan, que no están entre los
    /// de la petición.
    /// </summary>
    /// <remarks>
    /// Los que ya son parte del lote se dejan como están aunque estén además entre los del
    /// complemento: se prefiere la copia que ya se cargó, no una fresca.
    /// </remarks>
    private async Task<Dictionary<string, CfdiDescargado>> CargarFacturasDeComplementosAsync(
        int empresaId, IEnumerable<CfdiDescargado> cfdis, CancellationToken ct)
    {
        // Only invoices outside the request are fetched here.
        var enLote = cfdis.Select(c => Norm(c.Uuid)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var uuids = cfdis
            .Where(c => ArmadoComun.Tipo(c) == "P")
            .SelectMany(c => c.Relaciones)
            .Where(r => r.Origen == OrigenRelacion.Pago)
            .Select(r => Norm(r.UuidRelacionado))
            .Where(u => u.Length > 0 && !enLote.Contains(u))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        var resultado = new Dictionary<string, CfdiDescargado>(StringComparer.OrdinalIgnoreCase);

        foreach (var lote in uuids.Chunk(TamanoLoteConsulta))
        {
            var encontrados = await _db.Cfdis
                .Include(c => c.Relaciones)
                .Where(c => c.EmpresaId == empresaId && lote.Contains(c.Uuid))
                .ToListAsync(ct);

            foreach (var cfdi in encontrados)
            {
                resultado.TryAdd(Norm(cfdi.Uuid), cfdi);
            }
        }

        return resultado;
    }

    /// <summary>
    /// Clasifica cada póliza de la petición: la que sí sale o la que se rechaza. Los recibos
    /// de nómina de una póliza se juntan en un solo plan.
    /// </summary>
    private static List<Plan> Planear(
        PeticionPolizas peticion,
        Dictionary<string, CfdiDescargado> pedidos,
        List<PolizaRechazada> rechazos)
    {
        var planes = new List<Plan>();

        foreach (var pedida in peticion.Polizas)
        {
            // UUIDs are normalized, blanks dropped and duplicates collapsed. A request holding
            // only blanks is rejected with an empty UUID list.
            var uuids = pedida.Uuids.Select(Norm).Where(u => u.Length > 0).Distinct().ToList();

            if (uuids.Count == 0)
            {
                rechazos.Add(new PolizaRechazada([], MotivoSinUuid,
                [new FaltanteContabilizacion("CFDI", "la póliza no trae UUID")]));
                continue;
            }

            // Each unknown UUID gets its own rejection. The known UUIDs of the same request keep
            // going.
            foreach (var faltante in uuids.Where(u => !pedidos.ContainsKey(u)))
            {
                rechazos.Add(new PolizaRechazada([faltante], MotivoNoExiste(faltante),
                [new FaltanteContabilizacion($"CFDI {faltante}", "no está entre los CFDI de la empresa")]));
            }

            var cfdis = uuids.Where(pedidos.ContainsKey).Select(u => pedidos[u]).ToList();
            if (cfdis.Count == 0)
            {
                continue;
            }

            // One payroll receipt turns the whole request into a payroll plan. Non-N CFDI are
            // rejected one by one, and the N receipts still go ahead together.
            if (cfdis.Any(c => ArmadoComun.Tipo(c) == "N"))
            {
                var ajenos = cfdis.Where(c => ArmadoComun.Tipo(c) != "N").ToList();
                foreach (var ajeno in ajenos)
                {
                    rechazos.Add(new PolizaRechazada([ajeno.Uuid], MotivoNominaMezclada,
                        [new FaltanteContabilizacion($"CFDI {ajeno.Uuid}", "no es de nómina")]));
                }

                var recibos = cfdis.Where(c => ArmadoComun.Tipo(c) == "N").ToList();
                planes.Add(new Plan(pedida, recibos, Nomina: true));
                continue;
            }

            // This counts every requested UUID, including ones already rejected above as unknown.
            // A request with one known and one unknown UUID therefore fails here as well.
            if (uuids.Count != 1)
            {
                rechazos.Add(new PolizaRechazada(uuids, MotivoUnUuid,
                    [new FaltanteContabilizacion("UUID", "la póliza de un CFDI lleva más de un UUID")]));
                continue;
            }

            planes.Add(new Plan(pedida, cfdis, Nomina: false));
        }

        return planes;
    }

    /// <summary>
    /// Lee de una vez lo que el armado consulta: catálogo, proveedores, bancos, pólizas
    /// existentes y precedentes.
    /// </summary>
    /// <remarks>
    /// Con esto se decide qué CFDI ya tiene póliza y cuál no, y qué documentos no
    /// tienen CFDI propio y van juntos como copia.
    /// </remarks>
    private async Task<Lote> LeerLoteAsync(
        Empresa empresa,
        string alias,
        List<Plan> planes,
        Dictionary<string, CfdiDescargado> todos,
        CancellationToken ct)
    {
        // Los CFDI de la petición llevan póliza propia salvo que un pago la comparta:
        // entonces la tienen los dos y el segundo es de lectura.
        var principales = planes.SelectMany(pl => pl.Cfdis).Select(c => Norm(c.Uuid)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // These are invoices settled by payment plans that are not planned themselves. Their
        // existing entries are read so the payment can refer to them.
        var docsSolo = planes
            .Where(pl => !pl.Nomina && ArmadoComun.Tipo(pl.Cfdis[0]) == "P")
            .SelectMany(pl => pl.Cfdis[0].Relaciones)
            .Where(r => r.Origen == OrigenRelacion.Pago)
            .Select(r => Norm(r.UuidRelacionado))
            .Where(u => u.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(u => !principales.Contains(u))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var catalogo = await _lector.CatalogoCompletoAsync(alias, ct);
        var monedas = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var cuenta in catalogo.Cuentas)
        {
            // A null account code is stored under "". For repeated codes, the first currency wins.
            monedas.TryAdd((cuenta.Codigo ?? "").Trim(), cuenta.MonedaSat);
        }

        // A null supplier list is treated as empty.
        var proveedores = await _lector.ProveedoresAsync([alias], ct) ?? [];
        var cuentasBanco = await _lector.CuentasBancoAsync(alias, ct);
        var muestras = await _lector.DocumentosBancariosAsync(alias, ct);
        var segmentos = await _lector.SegmentosNegocioAsync(alias, ct);

        // Las pólizas que ya existen para los UUID del lote y para los documentos que van
        // como copia.
        var claves = principales.Concat(docsSolo).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With no keys, the query is skipped.
        var existentes = claves.Count == 0
            ? new List<PolizaCfdiConId>()
            : (await _lector.PolizasDeUuidsConIdAsync([alias], claves, ct)).ToList();

        // Los precedentes se buscan para el CFDI principal de cada plan que no es de nómina.
        var principalesConXml = planes.Where(pl => !pl.Nomina).Select(pl => pl.Cfdis[0]).ToList();
        // Payroll plans take no precedent, so only non-payroll principals are searched.
        var precedentes = principalesConXml.Count == 0
            ? new Dictionary<string, PrecedenteCfdi>()
            : await _precedentes.BuscarAsync(empresa.Id, alias, principalesConXml, ct);

        return new Lote
        {
            Empresa = empresa,
            Alias = alias,
            Todos = todos,
            Catalogo = catalogo.Cuentas,
            Monedas = monedas,
            Proveedores = proveedores,
            CuentasBanco = cuentasBanco,
            Muestras = muestras,
            Segmentos = segmentos,
            Existentes = existentes,
            DocumentosSolo = docsSolo,
            Precedentes = precedentes
        };
    }

    /// <summary>
    /// Todo lo que el armado consulta, ya traído de la base y de la contabilidad.
    /// </summary>
    private sealed class Lote
    {
        public required Empresa Empresa { get; init; }
        public required string Alias { get; init; }

        /// <summary>Los CFDI de la petición más las facturas que liquidan sus pagos, con sus relaciones.</summary>
        public required Dictionary<string, CfdiDescargado> Todos { get; init; }
        public required IReadOnlyList<CuentaCatalogoContable> Catalogo { get; init; }
        /// <summary>Moneda SAT por cuenta, tomada del catálogo.</summary>
        public required IReadOnlyDictionary<string, string> Monedas { get; init; }
        public required IReadOnlyList<ProveedorContable> Proveedores { get; init; }
        public required IReadOnlyList<CuentaBancoContable> CuentasBanco { get; init; }
        public required IReadOnlyList<DocumentoBancarioMuestra> Muestras { get; init; }
        public required IReadOnlyList<SegmentoNegocioContable> Segmentos { get; init; }
        public required IReadOnlyList<PolizaCfdiConId> Existentes { get; init; }
        /// <summary>UUIDs que van juntos como copia y no tienen CFDI propio en la petición.</summary>
        public required HashSet<string> DocumentosSolo { get; init; }

        /// <summary>
        /// Precedente contable de cada CFDI principal.
        /// </summary>
        public required IReadOnlyDictionary<string, PrecedenteCfdi> Precedentes { get; init; }

        /// <summary>El precedente del CFDI, o null si no tiene.</summary>
        public PrecedenteCfdi? PrecedentePara(string uuid) =>
            Precedentes.TryGetValue(uuid, out var precedente) ? precedente : null;

        /// <summary>
        /// Clave del proveedor. Con RFC genérico no hay proveedor que buscar: se toma la
        /// clave que trae la petición.
        /// </summary>
        public string? ProveedorPara(CfdiDescargado cfdi, PeticionPoliza p)
        {
            var rfc = Norm(cfdi.RfcEmisor);
            // With a generic RFC there is no supplier to match, so the request's code is used
            // after ArmadoComun.Limpia.
            if (RfcGenericos.Contains(rfc, StringComparer.OrdinalIgnoreCase))
            {
                return ArmadoComun.Limpia(p.CodigoProveedor);
            }

            // This picks the first active supplier whose normalized RFC matches and whose code is
            // not blank. It returns null when none exists.
            return Proveedores.FirstOrDefault(x => !x.Baja && Norm(x.Rfc) == rfc && !string.IsNullOrWhiteSpace(x.Codigo))?.Codigo.Trim();
        }

        public Dictionary<string, PolizaCfdiConId> ExistentePorUuid()
        {
            var mapa = new Dictionary<string, PolizaCfdiConId>(StringComparer.OrdinalIgnoreCase);
            foreach (var fila in Existentes)
            {
                // If several rows share a UUID, the first one is kept.
                mapa.TryAdd(Norm(fila.Poliza.Uuid), fila);
            }

            return mapa;
        }
    }

    /// <summary>Nómina: los recibos del plan que aún no tienen póliza se arman juntos.</summary>
    private async Task<ResultadoArmado> ArmarNominaAsync(Plan plan, Lote lote, CancellationToken ct)
    {
        var rechazos = new List<PolizaRechazada>();
        var existentes = lote.ExistentePorUuid();
        var recibos = new List<ReciboNomina>();

        foreach (var cfdi in plan.Cfdis)
        {
            // A receipt that already has an entry is rejected by itself. The remaining receipts of
            // the plan are still built together.
            if (existentes.TryGetValue(Norm(cfdi.Uuid), out var ya))
            {
                rechazos.Add(new PolizaRechazada([cfdi.Uuid], MotivoYaTienePoliza(ya.Poliza),
                [new FaltanteContabilizacion($"CFDI {cfdi.Uuid}", "ya tiene póliza en la contabilidad; no se genera otra")]));
                continue;
            }

            var bytes = await LeerXmlAsync(cfdi, ct);
            if (bytes is null)
            {
                rechazos.Add(new PolizaRechazada([cfdi.Uuid], MotivoSinXml,
                [new FaltanteContabilizacion("XML del recibo", "el archivo no está o no se pudo leer")]));
                continue;
            }

            CfdiCompleto xml;
            try
            {
                // Any parse error rejects the receipt, but cancellation is rethrown so the whole
                // call stops.
                xml = Parse(bytes);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                rechazos.Add(new PolizaRechazada([cfdi.Uuid], MotivoSinXml,
                [new FaltanteContabilizacion("XML del recibo", "no es un CFDI legible")]));
                continue;
            }

            if (xml.Nomina is null)
            {
                rechazos.Add(new PolizaRechazada([cfdi.Uuid], MotivoSinComplementoNomina,
                [new FaltanteContabilizacion("complemento de nómina", "el recibo no trae Nomina")]));
                continue;
            }

            recibos.Add(new ReciboNomina(cfdi, xml.Nomina));
        }

        // When every receipt was rejected, the payroll builder is not called.
        if (recibos.Count == 0)
        {
            return new ResultadoArmado(Array.Empty<PolizaArmada>(), rechazos);
        }

        // Sin forma pedida se usa la forma por omisión.
        var forma = plan.Peticion.Forma.GetValueOrDefault();
        var armado = ArmadorNomina.Armar(recibos, plan.Peticion, forma, lote.Monedas, NuevoGuid);
        rechazos.AddRange(armado.Rechazadas);

        return new ResultadoArmado(armado.Polizas, rechazos);
    }

    /// <summary>Un solo CFDI: se arma según su tipo de comprobante.</summary>
    private async Task<ResultadoArmado> ArmarCfdiAsync(Plan plan, Lote lote, CancellationToken ct)
    {
        var cfdi = plan.Cfdis[0];

        return ArmadoComun.Tipo(cfdi) switch
        {
            "T" => Rechazar(cfdi.Uuid, MotivoTraslado, "tipo de comprobante",
                "los traslados no entran a la contabilidad"),
            "P" => await ArmarPagoAsync(plan, lote, ct),
            "I" or "E" => await ArmarIeAsync(plan, lote, ct),
            _ => Rechazar(cfdi.Uuid, "tipo de comprobante no soportado: " + ArmadoComun.Tipo(cfdi),
                "tipo de comprobante", "el armado solo cubre I, E, P y N"),
        };
    }

    private async Task<ResultadoArmado> ArmarIeAsync(Plan plan, Lote lote, CancellationToken ct)
    {
        var cfdi = plan.Cfdis[0];
        var p = plan.Peticion;

        var bytes = await LeerXmlAsync(cfdi, ct);
        if (bytes is null)
        {
            return Rechazar(cfdi.Uuid, MotivoSinXml, "XML del CFDI", "el archivo no está o no se pudo leer");
        }

        IReadOnlyList<ImpuestoLocalTrasladado> locales;
        try
        {
            locales = LectorImpuestosLocalesCfdi.Leer(bytes);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Rechazar(cfdi.Uuid, MotivoSinXml, "XML del CFDI", "los impuestos locales no se pudieron leer");
        }

        // Un XML mal formado no tumba el lote: esta póliza queda fuera y las demás siguen.
        var precedente = lote.PrecedentePara(cfdi.Uuid);

        // RFCs are normalized before comparing. An issuer equal to the company sends the CFDI to
        // the issued builder, anything else to the received builder.
        var emitido = Norm(cfdi.RfcEmisor) == Norm(lote.Empresa.Rfc);

        // La forma se resuelve por CFDI, no por lote.
        var forma = FormaContabilizacion.ResolverParaCfdi(cfdi, p.Forma, lote.Empresa.PoliticaContabilizacion, precedente);
        // An undecided form rejects only this CFDI, reporting the data the resolver says is
        // missing.
        if (!forma.Decidida)
        {
            return Rechazar(cfdi.Uuid, MotivoSinForma, forma.Faltante.Dato, forma.Faltante.Motivo);
        }

        return emitido
            ? ArmadorEmitidos.Armar(cfdi, p, forma.Forma!.Value, precedente, lote.Monedas, NuevoGuid, locales)
            : ArmadorRecibidos.Armar(cfdi, p, forma.Forma!.Value, precedente,
                lote.ProveedorPara(cfdi, p), lote.Monedas, NuevoGuid, locales);
    }

    private async Task<ResultadoArmado> ArmarPagoAsync(Plan plan, Lote lote, CancellationToken ct)
    {
        var pago = plan.Cfdis[0];
        var p = plan.Peticion;

        var bytes = await LeerXmlAsync(pago, ct);
        if (bytes is null)
        {
            return Rechazar(pago.Uuid, MotivoSinXml, "XML del complemento", "el archivo no está o no se pudo leer");
        }

        IReadOnlyList<DescargaXML.Core.Cfdi.PagoCfdi> nodos;
        try
        {
            // A complement without a Pagos section gives an empty list and is rejected below as
            // having no nodes.
            nodos = Parse(bytes).Pagos?.Pagos ?? [];
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Rechazar(pago.Uuid, MotivoSinXml, "XML del complemento", "no es un CFDI legible");
        }

        if (nodos.Count == 0)
        {
            return Rechazar(pago.Uuid, MotivoSinNodo, "nodo de pago", "el XML no trae Pago");
        }

        // Only relations whose origin is Pago carry the factors that nodes are matched against.
        var factores = pago.Relaciones.Where(r => r.Origen == OrigenRelacion.Pago).ToList();
        var cruce = CruzarNodos(nodos, factores);
        // A global mismatch rejects the complement before any node is built.
        if (cruce.ErrorGlobal is not null)
        {
            return Rechazar(pago.Uuid, cruce.ErrorGlobal, "documento relacionado", cruce.ErrorGlobal);
        }

        var precedente = lote.PrecedentePara(pago.Uuid);

        var emitido = Norm(pago.RfcEmisor) == Norm(lote.Empresa.Rfc);
        var banco = ArmadoComun.BancoDe(p, precedente);
        // The bank code comes from the request or the precedent. It is compared with the trimmed
        // catalog code.
        CuentaBancoContable? cuenta = banco is null
            ? null
            : lote.CuentasBanco.FirstOrDefault(c => c.Codigo.Trim() == banco);

        // A bank document sample is looked up only when the account has a cheque-account id.
        DocumentoBancarioMuestra? muestra = cuenta?.IdCuentaCheques is { } idCheques
            ? lote.Muestras.FirstOrDefault(m => m.IdCuentaCheques == idCheques)
            : null;

        var armadas = new List<PolizaArmada>();
        var bajas = new List<PolizaRechazada>();

        // Nodes are built independently. A node that could not be matched is rejected together
        // with the payment UUID and its own document UUIDs, and the other nodes still build.
        for (var i = 0; i < nodos.Count; i++)
        {
            var motivo = cruce.MotivoPorNodo[i];
            if (motivo is not null)
            {
                var involucrados = new List<string> { pago.Uuid };
                involucrados.AddRange(nodos[i].Documentos.Select(d => Norm(d.IdDocumento)).Where(u => u.Length > 0).Distinct());
                bajas.Add(new PolizaRechazada(involucrados, motivo, [new FaltanteContabilizacion("documento relacionado", motivo)]));
                continue;
            }

            var relaciones = cruce.PorNodo[i];

            // El CFDI de este nodo es el del complemento con sus relaciones ya reemplazadas por
            // las que le corresponden a este nodo.
            var cfdiNodo = CopiaParaNodo(pago, relaciones);

            // Related UUIDs that were not loaded are left out of this list, even though they stay
            // on cfdiNodo's relations.
            var facturas = relaciones
                .Select(r => Norm(r.UuidRelacionado))
                .Where(lote.Todos.ContainsKey)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(u => lote.Todos[u])
                .ToList();

            var datos = new DatosNodoPago(i, nodos[i].Monto, nodos[i].CtaBeneficiario);

            var r = emitido
                ? ArmadorPagos.ArmarEmitido(cfdiNodo, facturas, datos, p, precedente, lote.Monedas, NuevoGuid)
                : ArmadorPagos.ArmarRecibido(cfdiNodo, facturas, datos, p, lote.ProveedorPara(pago, p),
                    precedente, lote.Monedas, muestra, cuenta?.ClaveCuentaCheques, NuevoGuid);

            armadas.AddRange(r.Polizas);
            bajas.AddRange(r.Rechazadas);
        }

        return new ResultadoArmado(armadas, bajas);
    }

    /// <summary>
    /// Cruza los nodos de pago con los CFDI de la relación: cada nodo trae sus documentos
    /// (UUID e importe) y la relación aporta el factor. Un nodo que no se puede casar queda
    /// con su motivo; un documento de la relación que no aparece en ningún nodo rechaza el
    /// complemento entero.
    /// </summary>
    /// <remarks>
    /// Los UUIDs repetidos entre nodos se asignan por importe; si los importes se repiten o
    /// no se casan uno a uno, esos nodos quedan marcados.
    /// </remarks>
    private static CruceNodos CruzarNodos(
        IReadOnlyList<DescargaXML.Core.Cfdi.PagoCfdi> nodos,
        IReadOnlyList<CfdiRelacion> relaciones)
    {
        // A null slot means the node matched with no problem.
        var motivo = new string?[nodos.Count];
        var porNodo = nodos.Select(_ => new List<CfdiRelacion>()).ToList();

        // (índice del nodo, UUID, importe) de cada documento que trae cualquier complemento.
        var documentos = new List<(int Nodo, string Uuid, decimal? Importe)>();
        for (var i = 0; i < nodos.Count; i++)
        {
            foreach (var d in nodos[i].Documentos)
            {
                // UUIDs are normalized here, and an amount may be missing.
                documentos.Add((i, Norm(d.IdDocumento), d.ImportePagado));
            }
        }

        var factores = relaciones
            .Select(r => (Relacion: r, Uuid: Norm(r.UuidRelacionado), r.ImportePagado))
            .ToList();

        void Marcar(IEnumerable<int> nodosAfectados, string texto)
        {
            foreach (var i in nodosAfectados)
            {
                // `??=` keeps the first reason given to a node. Later UUIDs cannot overwrite it.
                motivo[i] ??= texto;
            }
        }

        string? errorGlobal = null;

        foreach (var uuid in documentos.Select(o => o.Uuid).Concat(factores.Select(f => f.Uuid))
                                        .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Both sides were passed through Norm, so ordinal equality here matches the
            // case-insensitive Distinct above.
            var enNodos = documentos.Where(o => o.Uuid == uuid).ToList();
            var enRelacion = factores.Where(f => f.Uuid == uuid).ToList();
            var afectados = enNodos.Select(o => o.Nodo).Distinct().ToList();
            var faltaEn = $"el documento {uuid} no coincide entre el XML y la base";

            // A relation document that no node mentions rejects the whole complement. Only the
            // first such message is kept.
            if (enNodos.Count == 0)
            {
                errorGlobal ??= faltaEn;
                continue;
            }

            // The UUID must appear the same number of times in the nodes as in the relation, or
            // matching one to one is impossible.
            if (enRelacion.Count != enNodos.Count)
            {
                Marcar(afectados, faltaEn);
                continue;
            }

            if (enNodos.Count == 1)
            {
                // With one occurrence, both amounts must be present and equal. Decimal equality
                // ignores scale, so 100.00 equals 100.
                if (enNodos[0].Importe is { } a && enRelacion[0].ImportePagado is { } b && a == b)
                {
                    porNodo[enNodos[0].Nodo].Add(enRelacion[0].Relacion);
                }
                else
                {
                    Marcar(afectados, faltaEn);
                }

                continue;
            }

            // Varios intentos del mismo factor: se casan cada nodo con su factor por importe.
            var importes = enNodos.Select(o => o.Importe).ToList();

            // A missing amount on any occurrence makes matching by amount impossible for all of
            // them.
            if (importes.Any(i => i is null))
            {
                Marcar(afectados, faltaEn);
                continue;
            }

            // Repeated amounts for one UUID across nodes would make the matching ambiguous, so
            // every node involved is marked instead of guessed.
            if (importes.Distinct().Count() != importes.Count)
            {
                Marcar(afectados, $"el documento {uuid} aparece en varios nodos con el mismo importe: no se puede distinguir a qué nodo corresponde");
                continue;
            }

            var asignacion = enNodos.Select(o =>
            {
                var candidatos = enRelacion.Where(f => f.ImportePagado == o.Importe).ToList();
                // `default` leaves Relacion null when a node has zero or several candidates. The
                // check below catches that case.
                return candidatos.Count == 1 ? (o, candidatos[0].Relacion) : default;
            }).ToList();

            // Each node must find exactly one factor with its own amount, and no two nodes may
            // take the same factor. For example, UUID A in nodes 0 and 1 paying 100 and 250, with
            // relation factors of 100 and 250, puts one factor in each node. If both factors were
            // 100, node 1 would have no candidate and both nodes would be marked.
            if (asignacion.Any(a => a.Relacion is null) || asignacion.Select(a => a.Relacion).Distinct().Count() != asignacion.Count)
            {
                Marcar(afectados, faltaEn);
                continue;
            }

            foreach (var (o, relacion) in asignacion)
            {
                porNodo[o.Nodo].Add(relacion!);
            }
        }

        return new CruceNodos(porNodo, motivo, errorGlobal);
    }

    /// <summary>
    /// Copia del pago con los relacionados que le corresponden a un nodo, no todos los del
    /// complemento.
    /// </summary>
    private static CfdiDescargado CopiaParaNodo(CfdiDescargado pago, IReadOnlyList<CfdiRelacion> relaciones)
    {
        var copia = new CfdiDescargado
        {
            Id = pago.Id,
            EmpresaId = pago.EmpresaId,
            Uuid = pago.Uuid,
            RfcEmisor = pago.RfcEmisor,
            RfcReceptor = pago.RfcReceptor,
            Fecha = pago.Fecha,
            Total = pago.Total,
            Subtotal = pago.Subtotal,
            TipoComprobante = pago.TipoComprobante,
            Moneda = pago.Moneda,
            TipoCambio = pago.TipoCambio,
            NombreEmisor = pago.NombreEmisor,
            NombreReceptor = pago.NombreReceptor,
            Serie = pago.Serie,
            Folio = pago.Folio,
            FechaPago = pago.FechaPago,
            PagoMoneda = pago.PagoMoneda,
            PagoTipoCambio = pago.PagoTipoCambio,
            LecturaFiscalV10 = pago.LecturaFiscalV10,
            MetodoPago = pago.MetodoPago,
            Estado = pago.Estado,
            EsCancelado = pago.EsCancelado
        };

        copia.Relaciones.AddRange(relaciones);
        return copia;
    }

    /// <summary>Lee el XML guardado del CFDI; null si no hay ruta o no se pudo leer.</summary>
    private async Task<byte[]?> LeerXmlAsync(CfdiDescargado cfdi, CancellationToken ct)
    {
        // A blank path returns null without calling the file store.
        if (!string.IsNullOrWhiteSpace(cfdi.RutaArchivo))
        {
            try
            {
                return await _almacen.LeerAsync(cfdi.RutaArchivo, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return null;
            }
        }

        return null;
    }

    private static CfdiCompleto Parse(byte[] xml) => CfdiCompletoParser.Parse(xml);

    /// <summary>Mismo criterio de identidad que la base: sin espacios, en mayúsculas.</summary>
    private static string Norm(string? valor) => (valor ?? "").Trim().ToUpperInvariant();

    private static Guid NuevoGuid() => Guid.NewGuid();

    // ---------------------------------------------------------------------
    // Un plan: lo que se decidió antes de leer nada.
    // ---------------------------------------------------------------------

    private sealed record Plan(PeticionPoliza Peticion, IReadOnlyList<CfdiDescargado> Cfdis, bool Nomina);

    private sealed record CruceNodos(
        IReadOnlyList<List<CfdiRelacion>> PorNodo, IReadOnlyList<string?> MotivoPorNodo, string? ErrorGlobal);

    // ---------------------------------------------------------------------
    // Respuestas vacías: lo que sale de pedir un lote mal planteado.
    // ---------------------------------------------------------------------

    private static ResultadoArmado Rechazar(string uuid, string motivo, string dato, string razon) =>
        new([], [new PolizaRechazada([uuid], motivo, [new FaltanteContabilizacion(dato, razon)])]);

    /// <summary>
    /// Produces one rejection per requested entry, listing its raw UUIDs. The reason is repeated as
    /// the missing-data text.
    /// </summary>
    private static ResultadoArmado RechazarTodas(PeticionPolizas peticion, string motivo, string dato) =>
        new([], peticion.Polizas.Select(p => new PolizaRechazada(p.Uuids.ToList(), motivo, [new FaltanteContabilizacion(dato, motivo)])).ToList());
}
