using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Lo que falta por pasar a la contabilidad: los CFDIs del rango que todavía no tienen
/// póliza importada ni se generaron antes (salvo que se pidan también los generados).
/// Cada renglón trae la forma, los papeles que faltan, el precedente y, si el RFC no está
/// en el padrón de la base, el faltante de alta.
/// </summary>
public sealed class ServicioPorContabilizar
{
    /// <summary>Tope duro del tamaño de página.</summary>
    public const int MaximoPorPagina = 200;

    /// <summary>Tope del rango, en meses calendario.</summary>
    public const int MaximoMeses = 3;

    public const string AvisoPedimento =
        "Pedimento: la cuenta de IVA de importación la pone el contador; el precedente nunca la cubre.";

    /// <summary>Dato que detona el alta: el RFC todavía no está en el padrón de la base.</summary>
    public const string DatoAltaPadron = "alta en el padrón";

    /// <summary>El motivo que se le da a la cuadrícula cuando el RFC de la contraparte
    /// no está en el padrón: el paso 2 da el alta antes de importar.</summary>
    public const string MotivoAltaPadron =
        "el RFC no está en Proveedores (recibidos) ni en Clientes (emitidos) del padrón; " +
        "el paso 2 lo da de alta antes de importar las pólizas";

    /// <summary>Aviso para la página cuando trae nómina.</summary>
    public const string AvisoNomina =
        "Nómina: aquí van solo los papeles base (obligación de nómina o banco). " +
        "Las percepciones y deducciones van por clave SAT.";

    /// <summary>
    /// UUIDs por tanda en la consulta de las pólizas ya importadas.
    /// </summary>
    private const int TamanoLoteConsulta = 500;

    private readonly AppDbContext _db;
    private readonly ILectorContabilidad _lector;
    private readonly PrecedentesContables _precedentes;
    private readonly RegistroGeneracionesPolizas _registro;

    public ServicioPorContabilizar(AppDbContext db, ILectorContabilidad lector,
        PrecedentesContables precedentes, RegistroGeneracionesPolizas registro)
    {
        _db = db;
        _lector = lector;
        _precedentes = precedentes;
        _registro = registro;
    }

    public async Task<PaginaPorContabilizar> ListarAsync(
        Empresa empresa, string alias, DateOnly desde, DateOnly hasta,
        int posicion, int limite, bool incluirGenerados, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(empresa);
        if (!NombreBaseContable.EsValido(alias))
            throw new ArgumentException($"Nombre de base contable inválido: '{alias}'.", nameof(alias));
        if (hasta < desde)
            throw new ArgumentException("el rango termina antes de empezar", nameof(hasta));
        // Counts calendar months touched, not days. January 31 to March 1 gives 0*12 + 3 - 1 + 1 =
        // 3 and passes; November to January of the next year gives 12 + 1 - 11 + 1 = 3.
        if ((hasta.Year - desde.Year) * 12 + hasta.Month - desde.Month + 1 > MaximoMeses)
            throw new ArgumentException($"el rango pasa de {MaximoMeses} meses calendario: parte la consulta", nameof(hasta));
        if (posicion < 0)
            throw new ArgumentOutOfRangeException(nameof(posicion), "la posición no puede ser negativa");
        if (limite < 1)
            throw new ArgumentOutOfRangeException(nameof(limite), "el límite debe ser al menos 1");
        // A limit above 200 is cut down, not rejected.
        limite = Math.Min(limite, MaximoPorPagina);

        // 1. Los candidatos del rango, por fecha de flujo.
        List<CfdiDescargado> candidatos = await CandidatosAsync(empresa, desde, hasta, ct);

        // 2. Quitar los que ya tienen una póliza importada. Consulta acotada a los
        //    candidatos del rango, por lotes.
        List<CfdiDescargado> sinPoliza = await QuitarConPolizaAsync(alias, candidatos, ct);

        // 3. Quitar los ya generados antes, salvo que se pidan también los generados.
        ResultadoExclusionGeneraciones generados = await _registro.ExcluirYaGeneradosAsync(
            empresa.Id, sinPoliza.Select(c => c.Uuid).ToList(), incluirGenerados,
            DateTime.UtcNow, ct);
        // Filtering sinPoliza rather than taking Incluidos as is keeps the flow-date order. The
        // UUID match ignores case.
        var incluidos = new HashSet<string>(generados.Incluidos, StringComparer.OrdinalIgnoreCase);
        List<CfdiDescargado> pendientes = sinPoliza.Where(c => incluidos.Contains(c.Uuid)).ToList();

        // 4. La página ahora, con su detalle completo (la cuadrícula calcula del detalle).
        List<CfdiDescargado> pagina = await CargarPaginaAsync(
            pendientes.Skip(posicion).Take(limite).ToList(), ct);

        // 5. Precedentes y lado del padrón, en una consulta cada uno y solo de la página.
        IReadOnlyDictionary<string, PrecedenteCfdi> precedentes = pagina.Count == 0
            ? new Dictionary<string, PrecedenteCfdi>(StringComparer.OrdinalIgnoreCase)
            : await _precedentes.BuscarAsync(empresa.Id, alias, pagina, ct);

        // An empty page skips both the precedent read and the registry read.
        PadronContable? padron = pagina.Count == 0
            ? null
            : await _lector.PadronContableAsync(alias, ct);
        var enPadronRecibidos = padron is null ? [] : RfcsDelPadron(padron, emitido: false);
        var enPadronEmitidos = padron is null ? [] : RfcsDelPadron(padron, emitido: true);

        var filas = pagina.Select(c =>
        {
            // Anything the company did not issue counts as received, also when neither RFC matches
            // the company's.
            bool soyEmisor = Norm(c.RfcEmisor) == Norm(empresa.Rfc);
            string rfcOtro = Norm(soyEmisor ? c.RfcReceptor : c.RfcEmisor);
            bool enPadron = (soyEmisor ? enPadronEmitidos : enPadronRecibidos).Contains(rfcOtro);
            // The generic public RFCs never ask for registration. A blank counterpart RFC always
            // does, because blank RFCs are left out of the registry sets.
            bool altaPendiente = !EsGenerico(rfcOtro) && !enPadron;
            precedentes.TryGetValue(c.Uuid, out PrecedenteCfdi? precedente);
            return Renglon(c, empresa, precedente, altaPendiente);
        }).ToList();

        // The total counts every pending CFDI in the range, not just this page's rows.
        return new PaginaPorContabilizar(pendientes.Count, filas, generados.YaGenerados,
            empresa.PoliticaContabilizacion, Avisos(pagina));
    }

    /// <summary>Los CFDIs de ingreso, egreso, pago y nómina no cancelados de la empresa,
    /// en el rango por fecha de flujo.</summary>
    private async Task<List<CfdiDescargado>> CandidatosAsync(Empresa empresa, DateOnly desde, DateOnly hasta, CancellationToken ct)
    {
        DateTime inicio = desde.ToDateTime(TimeOnly.MinValue);
        DateTime finInclusivo = hasta.ToDateTime(TimeOnly.MinValue);
        // The in-memory order below must stay fixed so that Skip/Take returns the same pages
        // between calls. The UUID breaks ties between CFDIs with the same flow date.
        List<CfdiDescargado> encontrados = await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresa.Id && !c.EsCancelado
                && (c.TipoComprobante == "I"
                    || c.TipoComprobante == "E"
                    || c.TipoComprobante == "P"
                    || c.TipoComprobante == "N"))
            .PorPeriodoFlujo(inicio, finInclusivo)
            .ToListAsync(ct);
        // Orden fijo: fecha de flujo y, para desempatar, el UUID.
        return encontrados
            .OrderBy(c => c.FechaFlujo())
            .ThenBy(c => c.Uuid, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Quita los candidatos que ya tienen póliza importada, por su UUID. Solo los UUIDs del
    /// rango entran en la consulta, en tandas acotadas: nunca todo el catálogo.
    /// </summary>
    private async Task<List<CfdiDescargado>> QuitarConPolizaAsync(string alias, List<CfdiDescargado> candidatos, CancellationToken ct)
    {
        // Returns the same list instance when it is empty.
        if (candidatos.Count == 0)
            return candidatos;

        // El UUID se compara recortado y sin distinguir mayúsculas.
        var buscados = candidatos.Select(c => c.Uuid.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Both sides are trimmed and compared without case, so " abc " and "ABC" are the same
        // UUID.
        var conPoliza = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // 1,201 distinct UUIDs make three calls of 500, 500 and 201. Only the given base is
        // searched.
        foreach (string[] tanda in buscados.Chunk(TamanoLoteConsulta))
        {
            var polizas = await _lector.PolizasDeUuidsConIdAsync([alias], tanda, ct);
            foreach (PolizaCfdiConId p in polizas)
                conPoliza.Add(p.Poliza.Uuid.Trim());
        }

        // Keeps the flow-date order. Every candidate that shares a UUID with an imported entry is
        // dropped.
        return candidatos.Where(c => !conPoliza.Contains(c.Uuid.Trim())).ToList();
    }

    /// <summary>Los CFDI de la página con su detalle cargado (impuestos, conceptos y
    /// relaciones), en el mismo orden.</summary>
    private async Task<List<CfdiDescargado>> CargarPaginaAsync(List<CfdiDescargado> pagina, CancellationToken ct)
    {
        if (pagina.Count == 0)
            return [];

        List<int> ids = pagina.Select(c => c.Id).ToList();
        // The split query sends one SQL statement per included collection instead of one joined
        // result that multiplies rows.
        List<CfdiDescargado> conDetalle = await _db.Cfdis.AsNoTracking()
            .AsSplitQuery()
            .Include(c => c.Impuestos).Include(c => c.Conceptos).Include(c => c.Relaciones).ThenInclude(r => r.ImpuestosDR)
            .Where(c => ids.Contains(c.Id))
            .ToListAsync(ct);
        Dictionary<int, CfdiDescargado> porId = conDetalle.ToDictionary(c => c.Id);
        // The Contains query returns rows in no set order, so the page order is rebuilt from ids.
        // An id no longer found is dropped, and the page comes back shorter.
        return ids.Where(porId.ContainsKey).Select(id => porId[id]).ToList();
    }

    private static CfdiPorContabilizar Renglon(
        CfdiDescargado c, Empresa empresa, PrecedenteCfdi? precedente, bool altaPendiente)
    {
        // Uses the same direction rule as ListarAsync; both must agree.
        bool soyEmisor = Norm(c.RfcEmisor) == Norm(empresa.Rfc);
        SentidoCfdi sentido = soyEmisor ? SentidoCfdi.Emitido : SentidoCfdi.Recibido;
        string tipo = ArmadoComun.Tipo(c);

        (FormaPoliza? forma, FaltanteContabilizacion? faltante) = FormaDe(c, empresa, precedente);
        PapelesCfdi papeles = PapelesRequeridos.Calcular(c, forma, empresa.Rfc);
        HashSet<PapelContable> cubiertos = CubiertosPorPrecedente(precedente);
        // Keeps the order of Obligatorios.
        var queFalta = papeles.Obligatorios.Where(p => !cubiertos.Contains(p)).ToList();

        IReadOnlyList<FaltanteContabilizacion> faltantes = altaPendiente
            ? [new FaltanteContabilizacion(DatoAltaPadron, MotivoAltaPadron)]
            : [];
        (string rfcOtro, string nombreOtro) = soyEmisor
            ? (c.RfcReceptor, c.NombreReceptor)
            : (c.RfcEmisor, c.NombreEmisor);
        return new CfdiPorContabilizar(
            c.Uuid, tipo, sentido, c.Fecha, c.FechaFlujo(), c.Serie, c.Folio,
            rfcOtro, nombreOtro, c.Total, c.Moneda, c.TipoCambio, c.MetodoPago,
            c.EsPedimento, forma, faltante, Resumen(precedente), papeles.Obligatorios, papeles.Opcionales, queFalta, faltantes);
    }

    /// <summary>
    /// Emitted CFDIs are checked against Clientes and received ones against Proveedores. Null and
    /// blank RFCs are left out.
    /// </summary>
    private static HashSet<string> RfcsDelPadron(Servicios.PadronContable padron, bool emitido)
        => (emitido ? padron.Clientes.Where(c => c.Rfc is not null).Select(c => Norm(c.Rfc))
                    : padron.Proveedores.Where(p => p.Rfc is not null).Select(p => Norm(p.Rfc)))
            .Where(r => r.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Público en general: no es un cliente ni un proveedor, así que no cuenta
    /// como falta de alta.</summary>
    private static bool EsGenerico(string rfc) => rfc is "XAXX010101000" or "XEXX010101000";

    /// <summary>
    /// Un pago va siempre como Pago y la nómina como Provisión; el resto lo resuelve
    /// FormaContabilizacion con la política de la empresa y el precedente.
    /// </summary>
    private static (FormaPoliza? Forma, FaltanteContabilizacion? Faltante) FormaDe(
        CfdiDescargado c, Empresa empresa, PrecedenteCfdi? precedente)
    {
        // Pago and Provisión are fixed here; neither the company policy nor the precedent is
        // consulted for them.
        switch (ArmadoComun.Tipo(c))
        {
            case "P":
                return (FormaPoliza.Pago, null);
            case "N":
                return (FormaPoliza.Provision, null);
        }

        ResultadoForma forma = FormaContabilizacion.ResolverParaCfdi(
            c, null, empresa.PoliticaContabilizacion, precedente);
        return (forma.Forma, forma.Faltante);
    }

    /// <summary>
    /// Papeles que el precedente ya cubre con sus cuentas. Las retenciones nunca se dan
    /// por cubiertas desde el precedente.
    /// </summary>
    private static HashSet<PapelContable> CubiertosPorPrecedente(PrecedenteCfdi? precedente)
    {
        if (precedente is null)
            return [];

        // Withholding roles stay in queFalta even when the precedent has accounts for them.
        return precedente.Cuentas.Keys
            .Select(k => k.Papel)
            .Where(p => p is not (PapelContable.IvaRetenidoPorPagar or PapelContable.IsrRetenidoPorPagar
                or PapelContable.IvaRetenidoPendiente or PapelContable.IsrRetenidoPendiente
                or PapelContable.IvaRetenidoAFavor or PapelContable.IsrRetenidoAFavor))
            .ToHashSet();
    }

    /// <summary>La referencia que se muestra: la póliza de origen si hay; si no, la del
    /// precedente parecido; con las cuentas por papel que dio el precedente.</summary>
    private static PrecedenteResumen? Resumen(PrecedenteCfdi? precedente)
    {
        if (precedente is null)
            return null;

        // The source entry wins over the similar one.
        DescargaXML.Core.Servicios.PolizaCfdi? poliza = precedente.Origen ?? precedente.Parecido?.Poliza;
        // A precedent with accounts but no entry still yields a summary, with a null type, folio
        // and period.
        if (poliza is null && precedente.Cuentas.Count == 0 && precedente.NoClasificadas.Count == 0)
            return null;  // sin póliza ni cuentas: nada que mostrar

        // Sorted by role, so the display order does not depend on the dictionary.
        var cuentas = precedente.Cuentas
            .OrderBy(kv => kv.Key.Papel)
            .Select(kv => new CuentaPorPapel(kv.Key.Papel, kv.Value.Codigo, kv.Value.Nombre,
                kv.Value.Segmento, kv.Value.SegmentosVistos, kv.Value.Origen))
            .ToList();
        return new PrecedenteResumen(
            poliza?.TipoPoliza, poliza?.Folio, poliza?.PeriodoTexto, cuentas, precedente.NoClasificadas,
            precedente.TieneBanco, precedente.ImportesNegativos, precedente.Parecido?.RfcParecido);
    }

    private static List<string> Avisos(IReadOnlyList<CfdiDescargado> pagina)
    {
        var avisos = new List<string>();
        // Each warning appears once per page, however many CFDIs trigger it.
        if (pagina.Any(c => c.EsPedimento))
            avisos.Add(AvisoPedimento);
        if (pagina.Any(c => ArmadoComun.Tipo(c) == "N"))
            avisos.Add(AvisoNomina);
        return avisos;
    }

    /// <summary>
    /// Null becomes empty.
    /// </summary>
    private static string Norm(string? valor) => (valor ?? "").Trim().ToUpperInvariant();
}
