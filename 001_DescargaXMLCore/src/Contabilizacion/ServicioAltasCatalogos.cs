/*
 * Works out which third parties, each an RFC in the role of supplier or client, have CFDIs for the
 * company but are missing from the accounting registry, and builds their registration in two
 * steps. ListarAsync returns one page of them, each with what it would still lack.
 * VistaPreviaAsync and GenerarAsync both run ProcesarAsync. That method checks the request and
 * loads a single Contexto from the accounting reader, the code register and the database. It then
 * handles each requested third party into a Lote of rows, TXT lines, codes and rejections. Only
 * generation records the codes and stores the TXT behind a download link. Account plans and the
 * person list in the Contexto grow as rows are proposed, so later rows in the same run see what
 * earlier rows took.
 */
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>Las altas de catálogos que faltan en la contabilidad, en dos pasos.
///
/// PRIMERO las cuentas nuevas: a cada proveedor o cliente se le liga una cuenta existente o se
/// le propone una subcuenta, y sale el TXT de cuentas para importar. LUEGO los padrones de
/// proveedores y clientes, ya ligados a esas cuentas: sin cuenta el renglón del padrón no nace.</summary>
public sealed class ServicioAltasCatalogos
{
    /// <summary>
    /// Upper bound on third parties in one request, and the limit ListarAsync silently clamps its
    /// page size to.
    /// </summary>
    public const int MaximoTerceros = 200;
    /// <summary>
    /// Counted in inclusive calendar months, not days: see the check in ListarAsync.
    /// </summary>
    public const int MaximoMeses = 3;
    /// <summary>
    /// CargarAsync loads CFDIs from this many months before the end date. Those CFDIs supply
    /// regimes, VAT rates, the reference CFDI and the listing's candidates.
    /// </summary>
    public const int MesesVentanaTasas = 12;

    /// <summary>
    /// Reason texts used as the motive of RechazoAlta rows or as exception messages. Several are
    /// also returned as the Faltante of a proposal and then copied into a rejection.
    /// </summary>
    public const string MotivoBaseNoVigente = "la base no es una contabilidad vigente de la empresa";
    public const string MotivoRfcInvalido = "el RFC está vacío o es genérico";
    public const string MotivoTerceroRepetido = "el tercero viene repetido en la petición";
    public const string MotivoYaEnPadron = "ya está en el padrón de la contabilidad";
    public const string MotivoImportarCuentas = "importa primero el TXT de cuentas";
    public const string MotivoSinCuenta = "falta la cuenta: genera primero el TXT de cuentas o indícala";
    public const string MotivoCuentaNoExiste = "la cuenta no existe en la contabilidad";
    public const string MotivoCuentaNoAfectable = "la cuenta no es afectable";
    public const string MotivoCuentaBaja = "la cuenta está de baja";
    public const string MotivoCuentaNoPapel = "la cuenta no es de clientes ni de proveedores";
    public const string MotivoSuperiorNoPapel = "la cuenta superior no es del papel del tercero";
    public const string MotivoCodigoExiste = "el código ya existe";

    /// <summary>El aviso que acompaña al TXT de cuentas: se importa el mismo día para que nadie
    /// ocupe antes los códigos que se reservaron.</summary>
    public const string AvisoImportarMismoDia =
        "Importa este TXT el mismo día: los códigos quedan reservados 30 días, pero alguien en " +
        "CONTPAQi puede darlos de alta antes.";

    /// <summary>
    /// Kind labels stored with each CodigoGeneradoAlta, telling account codes apart from person
    /// codes.
    /// </summary>
    private const string TipoCuenta = "cuenta";
    private const string TipoPersona = "persona";

    /// <summary>
    /// Compared against normalized RFCs. Such RFCs are rejected in requests and skipped when CFDIs
    /// are grouped by third party.
    /// </summary>
    private static readonly string[] RfcGenericos = ["XAXX010101000", "XEXX010101000"];

    /// <summary>
    /// Injected collaborators. The clock is used for the local date (Hoy, file names) and for UTC
    /// (the window of recently reserved codes).
    /// </summary>
    private readonly AppDbContext _db;
    private readonly ILectorContabilidad _lector;
    private readonly IBasesContablesEmpresa _bases;
    private readonly RegistroGeneracionesAltas _registro;
    private readonly EnlacesTxtPolizas _enlaces;
    private readonly IAlmacenArchivos _almacen;
    private readonly TimeProvider _reloj;

    public ServicioAltasCatalogos(
        AppDbContext db,
        ILectorContabilidad lector,
        IBasesContablesEmpresa bases,
        RegistroGeneracionesAltas registro,
        EnlacesTxtPolizas enlaces,
        IAlmacenArchivos almacen,
        TimeProvider reloj)
    {
        _db = db;
        _lector = lector;
        _bases = bases;
        _registro = registro;
        _enlaces = enlaces;
        _almacen = almacen;
        _reloj = reloj;
    }

    /// <summary>Lo que falta: los terceros del rango que no están en el padrón, con la cuenta
    /// que se le ligaría. Cada fila lleva lo que le faltaría, para que los faltantes se vean
    /// antes de crear.
    ///
    /// El rango se acota a <see cref="MaximoMeses"/> meses calendario.</summary>
    public async Task<PaginaAltasPorHacer> ListarAsync(
        Empresa empresa,
        string? baseContable,
        DateOnly desde,
        DateOnly hasta,
        int posicion,
        int limite,
        IReadOnlyDictionary<string, string>? superioresParecidos,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(empresa);
        if (hasta < desde) throw new ArgumentException("el rango termina antes de empezar", nameof(hasta));
        // Counts calendar months touched by the range, inclusive. From the last day of January to
        // the first of March gives (3 - 1) + 1 = 3, which is allowed. To the first of April gives
        // 4, which throws.
        if ((hasta.Year - desde.Year) * 12 + hasta.Month - desde.Month + 1 > MaximoMeses)
            throw new ArgumentException(
                $"el rango pasa de {MaximoMeses} meses calendario: parte la consulta", nameof(hasta));
        if (posicion < 0) throw new ArgumentOutOfRangeException(nameof(posicion), "la posición no puede ser negativa");
        if (limite < 1) throw new ArgumentOutOfRangeException(nameof(limite), "el límite debe ser al menos 1");

        // An over-large limit is clamped, not rejected: asking for 500 yields at most 200 rows.
        limite = Math.Min(limite, MaximoTerceros);

        // Throws ArgumentException when the base does not resolve to a current accounting of the
        // company.
        var alias = await AliasVigenteAsync(empresa, baseContable, ct);
        // The context is loaded with the range end, so the twelve-month CFDI window ends where the
        // listing ends.
        var ctx = await CargarAsync(empresa, alias, hasta, ct);
        // Both bounds are midnight, and the filter compares FechaFlujo().Date, so CFDIs from any
        // hour of the last day are included.
        var ini = desde.ToDateTime(TimeOnly.MinValue);
        var fin = hasta.ToDateTime(TimeOnly.MinValue);

        // A candidate needs at least one CFDI inside the range and must be absent from the
        // registry for its role. Ordering by role, then RFC ordinal, keeps pages stable between
        // calls.
        var terceros = ctx.Terceros
            .Where(k => ctx.Cfdis(k.Rfc, k.Papel).Any(c => c.FechaFlujo().Date >= ini && c.FechaFlujo().Date <= fin))
            .Where(k => !EnPadron(ctx, k.Rfc, k.Papel))
            .OrderBy(k => k.Papel)
            .ThenBy(k => k.Rfc, StringComparer.Ordinal)
            .ToList();

        // Every candidate is evaluated before paging, not only the page. Proposals reuse
        // per-parent code plans and add proposed persons to the context, so a row's proposed codes
        // depend on all rows sorted before it.
        var filas = new List<TerceroPorDarDeAlta>(terceros.Count);
        foreach (var (rfc, papel) in terceros)
            filas.Add(await EvaluarListadoAsync(ctx, rfc, papel, superioresParecidos, ct));

        // Skip/Take over the full list: a posicion past the end gives an empty page, while the
        // total still reports filas.Count.
        var pagina = filas.Skip(posicion).Take(limite).ToList();
        // Low-slot warnings are built only from rows on the returned page that carry a proposed
        // subaccount.
        var avisos = pagina
            .Where(f => f.Subcuenta is not null)
            .Select(f => AvisoLugares(f.Subcuenta!.CodigoSuperior, f.Subcuenta.LugaresLibres))
            .OfType<string>()
            .ToList();

        // The parent-account menus are computed per role without currency or similar-parent hints,
        // so they list every option for that role.
        return new PaginaAltasPorHacer(
            filas.Count,
            pagina,
            MenuDe(ctx, PapelAltaTercero.Proveedor),
            MenuDe(ctx, PapelAltaTercero.Cliente),
            avisos);
    }

    /// <summary>La vista previa de las altas: lo mismo que la generación, sin registrar los
    /// códigos ni guardar el TXT.</summary>
    public Task<ResultadoAltas> VistaPreviaAsync(
        Empresa empresa, string? baseContable, PeticionAltas peticion,
        IReadOnlyDictionary<string, string>? superioresParecidos, CancellationToken ct)
        => ProcesarAsync(empresa, baseContable, peticion, superioresParecidos, generar: false, usuarioId: 0, ct);

    /// <summary>
    /// Runs the shared path with generar true: codes are recorded for the user and a TXT, if any
    /// lines result, is stored for download.
    /// </summary>
    public Task<ResultadoAltas> GenerarAsync(
        Empresa empresa, string? baseContable, PeticionAltas peticion, int usuarioId,
        IReadOnlyDictionary<string, string>? superioresParecidos, CancellationToken ct)
        => ProcesarAsync(empresa, baseContable, peticion, superioresParecidos, generar: true, usuarioId, ct);

    private async Task<ResultadoAltas> ProcesarAsync(
        Empresa empresa, string? baseContable, PeticionAltas peticion,
        IReadOnlyDictionary<string, string>? parecidos, bool generar, int usuarioId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(empresa);
        ArgumentNullException.ThrowIfNull(peticion);
        // The request carries its own company id, and it must match the company being processed.
        if (peticion.EmpresaId != empresa.Id) throw new ArgumentException("la petición es de otra empresa", nameof(peticion));
        // Only the two step names are accepted, and the step decides whether each third party goes
        // through ProcesarCuenta or ProcesarPadronAsync.
        if (peticion.Paso is not ("cuentas" or "padron"))
            throw new ArgumentException("paso de altas no soportado: " + peticion.Paso, nameof(peticion));
        if (peticion.Terceros.Count == 0) throw new ArgumentException("la petición no trae terceros", nameof(peticion));
        if (peticion.Terceros.Count > MaximoTerceros)
            throw new ArgumentException(
                $"la petición trae {peticion.Terceros.Count} terceros; el máximo es {MaximoTerceros}: parte la lista",
                nameof(peticion));

        var alias = await AliasVigenteAsync(empresa, baseContable, ct);
        // Unlike the listing, the CFDI window here ends today in local time, not at a requested
        // range end.
        var hoy = DateOnly.FromDateTime(_reloj.GetLocalNow().DateTime);
        var ctx = await CargarAsync(empresa, alias, hoy, ct);
        var esCuentas = peticion.Paso == "cuentas";
        var lote = new Lote();

        foreach (var t in peticion.Terceros)
        {
            // Trimmed and upper-cased, so " abc123 " and "ABC123" become the same key for
            // duplicate checks and lookups.
            var rfc = Norm(t.Rfc);
            // Invalid RFCs are rejected before the duplicate check, so they never enter Vistos and
            // repeated invalid entries each get their own rejection.
            if (rfc.Length == 0 || RfcGenericos.Contains(rfc))
            {
                lote.Rechazos.Add(new RechazoAlta(rfc, t.Papel, MotivoRfcInvalido));
                continue;
            }
            // Duplicates are keyed by RFC and role together. The same RFC as both supplier and
            // client is allowed; a second entry with the same role is rejected and the first is
            // processed.
            if (!lote.Vistos.Add((rfc, t.Papel)))
            {
                lote.Rechazos.Add(new RechazoAlta(rfc, t.Papel, MotivoTerceroRepetido));
                continue;
            }
            // The accounts step is synchronous. The registry step can read a stored XML to find a
            // client's postal code.
            if (esCuentas) ProcesarCuenta(ctx, t, rfc, parecidos, lote);
            else await ProcesarPadronAsync(ctx, t, rfc, lote, ct);
        }

        string? token = null;
        DateTime? vence = null;
        string? nombreArchivo = null;
        var registrado = false;
        var avisos = new List<string>();
        if (generar)
        {
            // Counts the TXT lines of the current step only: account lines in the accounts step,
            // supplier plus client lines in the registry step.
            var renglonesTxt = esCuentas ? lote.TxtCuentas.Count : lote.TxtProveedores.Count + lote.TxtClientes.Count;
            // Codes can exist without TXT lines: a hand-chosen existing account adds a code but no
            // line. Recording is therefore checked separately from writing the file.
            if (lote.Codigos.Count > 0)
            {
                await _registro.RegistrarAsync(empresa.Id, usuarioId, alias, peticion.Paso, lote.Codigos, ct);
                registrado = true;
            }
            if (renglonesTxt > 0)
            {
                // Local time, to the minute, is used in the file name. An accounts file might be
                // named altas-cuentas-<company RFC>-yyyyMMdd-HHmm.txt.
                var ahora = _reloj.GetLocalNow().DateTime;
                byte[] bytes;
                if (esCuentas)
                {
                    nombreArchivo = $"altas-cuentas-{empresa.Rfc}-{ahora:yyyyMMdd-HHmm}.txt";
                    bytes = EscritorTxtCuentasContpaqi.Escribir(lote.TxtCuentas);
                    // The same-day warning is added only when an accounts file was produced. It
                    // comes before any low-slot warnings.
                    avisos.Add(AvisoImportarMismoDia);
                }
                else
                {
                    nombreArchivo = $"altas-padron-{empresa.Rfc}-{ahora:yyyyMMdd-HHmm}.txt";
                    bytes = EscritorTxtPadronContpaqi.Escribir(lote.TxtProveedores, lote.TxtClientes);
                }
                // The bytes are handed over with a windows-1252 content type, and the returned
                // token and expiry become part of the result.
                var (tokenEnlace, venceEnlace) = _enlaces.Guardar(usuarioId, empresa.Id, nombreArchivo, bytes, "text/plain; charset=windows-1252");
                token = tokenEnlace;
                vence = venceEnlace;
            }
        }
        // Low-slot warnings come from each subaccount proposed in this run, in preview as well as
        // in generation.
        foreach (var s in lote.Subcuentas)
        {
            var aviso = AvisoLugares(s.CodigoSuperior, s.LugaresLibres);
            if (aviso is not null) avisos.Add(aviso);
        }

        return new ResultadoAltas(
            peticion.Paso, lote.Cuentas, lote.Padron, lote.Rechazos,
            avisos, token, vence, nombreArchivo, registrado);
    }

    /// <summary>Un renglón del paso de cuentas: la cuenta existente que se indicó, una subcuenta
    /// nueva propuesta, o el rechazo con el porqué.</summary>
    private static void ProcesarCuenta(
        Contexto ctx, TerceroAlta t, string rfc, IReadOnlyDictionary<string, string>? parecidos, Lote lote)
    {
        // Third parties already in the registry for this role are rejected, whichever account is
        // given.
        if (EnPadron(ctx, rfc, t.Papel))
        {
            lote.Rechazar(rfc, t.Papel, MotivoYaEnPadron);
            return;
        }

        // A hand-given existing account takes priority over proposing a subaccount. It is looked
        // up by its exact trimmed code.
        if (!string.IsNullOrWhiteSpace(t.CuentaExistente))
        {
            ctx.PorCodigo.TryGetValue(t.CuentaExistente.Trim(), out var c);
            // Checks run in order: exists, postable, not deleted, right role. The first failure is
            // the rejection.
            var motivo = MotivoCuentaElegida(c, t.Papel);
            if (motivo is not null || c is null)
            {
                lote.Rechazar(rfc, t.Papel, motivo ?? MotivoCuentaNoExiste);
                return;
            }
            // An existing account produces a row with an empty parent and the not-new flag, plus a
            // code entry flagged not new. No TXT line is written, since the account already
            // exists.
            lote.Cuentas.Add(new RenglonAltaCuenta(rfc, t.Papel, c.Codigo, string.Empty, c.Nombre, false));
            lote.Codigos.Add(new CodigoGeneradoAlta(rfc, TipoCuenta, c.Codigo, false));
            return;
        }

        // The name comes from the request or, failing that, from the most recent CFDI. The
        // currency comes from that CFDI, a similar parent is looked up by normalized RFC, and the
        // accountant's chosen parent overrides the proposal.
        var refe = Referencia(ctx, rfc, t.Papel);
        var nombre = NombreTercero(t.Nombre, refe, t.Papel);
        var sub = ProponerSubcuenta(
            ctx, t.Papel, nombre, refe?.Moneda,
            parecidos is not null && parecidos.TryGetValue(rfc, out var p) ? p : null, t.CuentaSuperior);
        // Any missing piece, such as no parent, no sibling attributes or no free code, turns into
        // a rejection with that text.
        if (sub.Faltante is not null)
        {
            lote.Rechazar(rfc, t.Papel, sub.Faltante);
            return;
        }

        // A new subaccount feeds four lists: the result row, the TXT line dated today, the code
        // flagged as new, and Subcuentas for the low-slot warnings.
        lote.Cuentas.Add(new RenglonAltaCuenta(rfc, t.Papel, sub.Codigo!, sub.CodigoSuperior!, sub.Nombre, true));
        lote.TxtCuentas.Add(new CuentaNuevaTxt(sub.Codigo!, sub.CodigoSuperior!, ctx.Hoy, sub.Atributos!));
        lote.Codigos.Add(new CodigoGeneradoAlta(rfc, TipoCuenta, sub.Codigo!, true));
        lote.Subcuentas.Add(sub);
    }

    /// <summary>Un renglón del padrón: persona (si falta) más el renglón de proveedores o de
    /// clientes, con la cuenta ligada: la que trae el tercero o la que ya tiene registrada su
    /// RFC. Sin ella el renglón no nace.</summary>
    private async Task ProcesarPadronAsync(Contexto ctx, TerceroAlta t, string rfc, Lote lote, CancellationToken ct)
    {
        if (EnPadron(ctx, rfc, t.Papel))
        {
            lote.Rechazar(rfc, t.Papel, MotivoYaEnPadron);
            return;
        }

        string? cuenta;
        // A given account that is missing, not postable or deleted is read as an accounts TXT not
        // yet imported. The reply asks to import it first rather than naming the specific defect.
        if (!string.IsNullOrWhiteSpace(t.Cuenta))
        {
            ctx.PorCodigo.TryGetValue(t.Cuenta.Trim(), out var c);
            if (c is null || !c.Afectable || c.EsBaja)
            {
                lote.Rechazar(rfc, t.Papel, MotivoImportarCuentas);
                return;
            }
            if (!EsDelPapel(c.CodigoAgrupador, t.Papel))
            {
                lote.Rechazar(rfc, t.Papel, MotivoCuentaNoPapel);
                return;
            }
            cuenta = c.Codigo;
        }
        else
        {
            // Without a given account, the first registered account for the RFC that is still in
            // the catalog and fits the role is used.
            cuenta = CuentaLigada(ctx, rfc, t.Papel);
            if (cuenta is null)
            {
                // If some registered code for the RFC is absent from the catalog, the accounts TXT
                // was likely never imported, so that reason is given. Otherwise the account is
                // simply missing.
                var traiaCuentaQueYaNoHay = ctx.CuentasRegistradas.TryGetValue(rfc, out var registradas)
                    && registradas.Any(c => !ctx.PorCodigo.ContainsKey(c));
                lote.Rechazar(rfc, t.Papel, traiaCuentaQueYaNoHay ? MotivoImportarCuentas : MotivoSinCuenta);
                return;
            }
        }

        var refe = Referencia(ctx, rfc, t.Papel);
        var nombre = NombreTercero(t.Nombre, refe, t.Papel);
        // Builds the person and the registry row. For a client without a given postal code, this
        // may read the latest stored XML.
        var padron = await PadronAsync(ctx, rfc, t.Papel, nombre, t.TipoOperacion, t.CodigoPostal, ct);
        // A proposal without a person code is also rejected. When no Faltante is given, the
        // default text "cuenta superior" is used.
        if (padron.Faltante is not null || padron.CodigoPersona is null)
        {
            lote.Rechazar(rfc, t.Papel, padron.Faltante ?? "cuenta superior");
            return;
        }

        // Only one of the two is set, matching the role, so each third party adds a single
        // supplier or client TXT line bound to the chosen account.
        if (padron.Proveedor is { } prov) lote.TxtProveedores.Add(new ProveedorPadronTxt(prov, cuenta));
        if (padron.Cliente is { } cli) lote.TxtClientes.Add(new ClientePadronTxt(cli, cuenta));
        lote.Padron.Add(new RenglonAltaPadron(rfc, t.Papel, padron.CodigoPersona, cuenta, nombre));
        // The person code is recorded flagged not new, even when the person is newly proposed.
        lote.Codigos.Add(new CodigoGeneradoAlta(rfc, TipoPersona, padron.CodigoPersona, false));
    }

    /// <summary>
    /// Resolves the accounting alias for the requested base, or throws ArgumentException with the
    /// not-current reason.
    /// </summary>
    private async Task<string> AliasVigenteAsync(Empresa empresa, string? baseContable, CancellationToken ct)
        => await BaseContableVigente.ResolverAsync(_bases, empresa, baseContable, ct)
            ?? throw new ArgumentException(MotivoBaseNoVigente, nameof(baseContable));

    /// <summary>Todo lo que se lee de la base, una sola lectura para el lote entero.</summary>
    private async Task<Contexto> CargarAsync(Empresa empresa, string alias, DateOnly hasta, CancellationToken ct)
    {
        // UTC instant passed to the register to select recently reserved codes. Those codes are
        // then avoided by the code plans.
        var ahoraUtc = _reloj.GetUtcNow().UtcDateTime;
        var catalogo = await _lector.CatalogoCompletoAsync(alias, ct);
        var padron = await _lector.PadronContableAsync(alias, ct);
        var recientes = await _registro.CodigosRecientesAsync(empresa.Id, alias, ahoraUtc, ct);
        var registradas = await _registro.CuentasDeCuentasPorRfcAsync(empresa.Id, alias, ct);

        // All of the company's records of this set are loaded with their operations, not only
        // those of the requested third parties.
        var diot = await _db.TercerosDiot.AsNoTracking()
            .Include(t => t.Operaciones)
            .Where(t => t.EmpresaId == empresa.Id)
            .ToListAsync(ct);

        // Sólo los CFDI vigentes de ingreso, egreso o pago de la ventana de tasas.
        var desde = hasta.AddMonths(-MesesVentanaTasas).ToDateTime(TimeOnly.MinValue);
        // The window runs from the same day a year before the end date, up to the end date. For
        // example, an end in June starts in June of the year before.
        var hastaFin = hasta.ToDateTime(TimeOnly.MinValue);
        var cfdis = await _db.Cfdis.AsNoTracking()
            .Include(c => c.Impuestos)
            .Where(c => c.EmpresaId == empresa.Id && !c.EsCancelado
                && (c.TipoComprobante == "I" || c.TipoComprobante == "E" || c.TipoComprobante == "P"))
            .PorPeriodoFlujo(desde, hastaFin)
            .ToListAsync(ct);

        // Hoy is the local date at load time. It dates the TXT lines and is passed to the proposal
        // helpers.
        return new Contexto(empresa, alias, _reloj.GetLocalNow().DateTime.Date,
            catalogo, padron, recientes, registradas, diot, cfdis);
    }

    /// <summary>Una fila del listado: lo que le faltaría al tercero y, si no tiene cuenta
    /// ligada, la subcuenta que se le propondría.</summary>
    private async Task<TerceroPorDarDeAlta> EvaluarListadoAsync(
        Contexto ctx, string rfc, PapelAltaTercero papel, IReadOnlyDictionary<string, string>? parecidos,
        CancellationToken ct)
    {
        var refe = Referencia(ctx, rfc, papel);
        var nombre = NombreTercero(null, refe, papel);
        // A linked account means the row only needs the registry step. Without one, the row also
        // needs the accounts step and gets a proposed subaccount.
        var ligada = CuentaLigada(ctx, rfc, papel);

        var faltantes = new List<string>();
        SubcuentaPropuesta? sub = null;
        var paso = "padron";
        if (ligada is null)
        {
            paso = "cuentas";
            // The listing proposes without an accountant-chosen parent, so the choice rests only
            // on currency and the similar-parent hint.
            sub = ProponerSubcuenta(ctx, papel, nombre, refe?.Moneda,
                parecidos is not null && parecidos.TryGetValue(rfc, out var p) ? p : null, null);
            if (sub.Faltante is not null) faltantes.Add(sub.Faltante);
        }

        // The registry proposal is evaluated even when the account is still missing, so a row can
        // list faltantes from both steps at once. It also reserves a person code in the context.
        var padron = await PadronAsync(ctx, rfc, papel, nombre, null, null, ct);
        if (padron.Faltante is not null) faltantes.Add(padron.Faltante);

        return new TerceroPorDarDeAlta(
            rfc, papel, paso, refe?.Uuid, nombre, refe?.Moneda, ligada, sub,
            padron.CodigoPersona, padron.Proveedor, padron.Cliente, faltantes);
    }

    /// <summary>La subcuenta que se propone para el tercero: su código, la cuenta superior y
    /// sus atributos, o el motivo por el que no se puede proponer.</summary>
    private static SubcuentaPropuesta ProponerSubcuenta(
        Contexto ctx, PapelAltaTercero papel, string nombre, string? moneda, string? parecido, string? superiorContador)
    {
        // Proposes a parent for the role and builds the menu of valid parents. Recently reserved
        // account codes are passed so they are not reused.
        var propuesta = PropuestaCuentaSuperior.Proponer(
            ctx.Cuentas, papel, moneda, parecido, ctx.Hoy, ctx.Estructura, ctx.Recientes.Cuentas);

        var superior = propuesta.Elegida;
        // The origin label is null when nothing was chosen. Otherwise it is "parecido" for a
        // similar-parent choice and "moneda" for any other origin.
        var origen = propuesta.Elegida is null ? null : propuesta.Origen == OrigenCuentaSuperior.Parecido ? "parecido" : "moneda";
        // An accountant-chosen parent must appear in the role's menu. Otherwise the row is
        // rejected as not matching the role, even if the account exists.
        if (!string.IsNullOrWhiteSpace(superiorContador))
        {
            var codigo = superiorContador.Trim();
            superior = propuesta.Menu.FirstOrDefault(m => m.Codigo == codigo);
            if (superior is null) return SinSubcuenta(nombre, MotivoSuperiorNoPapel);
            origen = "contador";
        }

        // The parent must also exist in the loaded catalog, because its IdCuenta is needed to find
        // siblings and children.
        if (superior is null
            || !ctx.PorCodigo.TryGetValue(superior.Codigo, out var cuentaSuperior))
            return SinSubcuenta(nombre, "cuenta superior");

        // Attributes are copied from a sibling subaccount under this parent, with the third
        // party's name applied. Without a sibling to copy, the proposal fails with the copy's
        // reason.
        var copia = AtributosSubcuentaHermana.Copiar(ctx.Cuentas, cuentaSuperior.IdCuenta, nombre);
        if (copia.Atributos is not { } atributos) return SinSubcuenta(nombre, copia.Faltante, superior, origen);

        // The plan is reused for every third party under this parent in the batch, so whatever
        // Siguiente tracks carries from row to row.
        var plan = PlanDe(ctx, cuentaSuperior);
        var codigoPropio = plan.Siguiente();
        // No code available: the plan's reason and free-slot count are returned, with no code and
        // no attributes.
        if (codigoPropio.Codigo is null)
            return new SubcuentaPropuesta(null, superior.Codigo, superior.Nombre, atributos.Nombre, null, origen, codigoPropio.LugaresLibres, codigoPropio.Motivo);
        // A proposed code already in the catalog is refused, even if the plan produced it.
        if (ctx.CodigosCatalogo.Contains(codigoPropio.Codigo))
            return new SubcuentaPropuesta(null, superior.Codigo, superior.Nombre, atributos.Nombre, null, origen, codigoPropio.LugaresLibres, MotivoCodigoExiste);

        return new SubcuentaPropuesta(codigoPropio.Codigo, superior.Codigo, superior.Nombre, atributos.Nombre, atributos, origen, codigoPropio.LugaresLibres, null);
    }

    /// <summary>
    /// Builds a failed proposal. The name is trimmed, and the reason defaults to "cuenta superior"
    /// when none is given.
    /// </summary>
    private static SubcuentaPropuesta SinSubcuenta(string nombre, string? motivo, CandidataCuentaSuperior? superior = null, string? origen = null)
        => new(null, superior?.Codigo, superior?.Nombre, nombre.Trim(), null, origen, superior?.LugaresLibres, motivo ?? "cuenta superior");

    /// <summary>El plan de códigos de una cuenta superior, con sus hijas y los códigos
    /// reservados hace poco; uno solo por cuenta en todo el lote.</summary>
    private static PlanCodigoSubcuenta PlanDe(Contexto ctx, CuentaCatalogoContable superior)
    {
        // Cached by parent code. The first call builds the plan from the parent's child codes and
        // recent reservations; later calls return the same instance.
        if (ctx.Planes.TryGetValue(superior.Codigo, out var plan)) return plan;
        // A parent with no children gets an empty list, so the plan starts from the structure
        // alone.
        var hijas = ctx.HijasDe.TryGetValue(superior.IdCuenta, out var h) ? h : [];
        plan = PlanCodigoSubcuenta.Para(superior.Codigo, ctx.Estructura, hijas, ctx.Recientes.Cuentas);
        ctx.Planes[superior.Codigo] = plan;
        return plan;
    }

    /// <summary>La persona y el renglón del padrón de un tercero. Para proveedores se usan los
    /// regímenes, la retención de ISR y las tasas de IVA de sus CFDI; para clientes, el código
    /// postal del domicilio fiscal.</summary>
    private async Task<PadronTercero> PadronAsync(
        Contexto ctx, string rfc, PapelAltaTercero papel, string nombre,
        string? tipoOperacion, string? codigoPostal, CancellationToken ct)
    {
        if (papel == PapelAltaTercero.Proveedor)
        {
            // Distinct (issuer regime, has ISR retention) pairs across the supplier's CFDIs in the
            // window. Two CFDIs with the same regime and retention count once.
            var regimenes = ctx.Cfdis(rfc, papel)
                .Select(c => new RegimenCfdi(c.RegimenFiscalEmisor, ConRetencionIsr(c)))
                .Distinct()
                .ToList();
            var tasasVista = Tasas(ctx.Cfdis(rfc, papel));
            // Looked up by normalized RFC. The value is null when the supplier has no such record.
            var diot = ctx.Diot.GetValueOrDefault(rfc);
            var prov = DatosPadronTercero.Proveedor(
                rfc, nombre, diot, regimenes, tasasVista, ctx.Personas, ctx.PlanPersonas, tipoOperacion, codigoPostal);
            // A new, complete person proposal is added to the context, so later rows see its code
            // as taken.
            RegistrarPersona(ctx, rfc, prov.CodigoPersona, prov.PersonaExistente, prov.Faltante);
            return new PadronTercero(prov.CodigoPersona, prov.Faltante, prov, null);
        }

        // Sin código postal indicado, se lee del XML más reciente del cliente.
        var cp = !string.IsNullOrWhiteSpace(codigoPostal) ? codigoPostal : await CodigoPostalDelXmlAsync(ctx, rfc, ct);
        DatosPadronCliente cli = DatosPadronTercero.Cliente(rfc, nombre, cp, ctx.Hoy, ctx.Personas, ctx.PlanPersonas);
        RegistrarPersona(ctx, rfc, cli.CodigoPersona, cli.PersonaExistente, cli.Faltante);
        return new PadronTercero(cli.CodigoPersona, cli.Faltante, null, cli);
    }

    /// <summary>El código postal del domicilio fiscal del receptor en el XML más reciente del
    /// cliente. Sin XML o si no se puede leer, nada.</summary>
    private async Task<string?> CodigoPostalDelXmlAsync(Contexto ctx, string rfc, CancellationToken ct)
    {
        // Only CFDIs with a stored file path qualify. The newest FechaFlujo wins, and ties go to
        // the lowest UUID in ordinal order.
        var cfdi = ctx.Cfdis(rfc, PapelAltaTercero.Cliente)
            .Where(c => !string.IsNullOrWhiteSpace(c.RutaArchivo))
            .OrderByDescending(c => c.FechaFlujo())
            .ThenBy(c => c.Uuid, StringComparer.Ordinal)
            .FirstOrDefault();
        if (cfdi is null) return null;

        // Any read or parse failure returns null, so the client proposal proceeds without a postal
        // code. Cancellation still propagates.
        try
        {
            var xml = DescargaXML.Core.Cfdi.CfdiCompletoParser.Parse(await _almacen.LeerAsync(cfdi.RutaArchivo!, ct));
            return xml.DomicilioFiscalReceptor;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    private static void RegistrarPersona(Contexto ctx, string rfc, string? codigo, bool existente, string? faltante)
    {
        // Only new persons with a code and no missing data are added. Existing persons and
        // incomplete proposals are left out.
        if (codigo is null || existente || faltante is not null) return;
        // La persona propuesta se agrega al padrón del lote: el siguiente renglón nuevo ve el
        // código ocupado y no lo repite.
        ctx.Personas.Add(new PersonaPadron(ctx.Alias, int.MaxValue, codigo, rfc, false, false, false));
    }

    /// <summary>
    /// Gathers one entry per transfer tax line with impuesto code "002" that ClasificacionIva maps
    /// to one of the four registry rates. Other classifications are dropped. A missing MXN base
    /// counts as 0.
    /// </summary>
    private static List<TasaIvaVista> Tasas(IEnumerable<CfdiDescargado> cfdis)
    {
        var tasas = new List<TasaIvaVista>();
        foreach (var c in cfdis)
        foreach (var i in c.Impuestos)
            if (i.Tipo == DescargaXML.Core.Cfdi.TipoImpuesto.Traslado && i.Impuesto == "002")
            {
                var tasa = ClasificacionIva.Clasificar(i) switch
                {
                    TasaIva.Iva16 => (TasaIvaPadron?)TasaIvaPadron.Tasa16,
                    TasaIva.Iva8 => TasaIvaPadron.Tasa8,
                    TasaIva.Tasa0 => TasaIvaPadron.Tasa0,
                    TasaIva.Exento => TasaIvaPadron.Exento,
                    _ => null
                };
                if (tasa is { } t) tasas.Add(new TasaIvaVista(t, i.BaseMxn ?? 0m));
            }
        return tasas;
    }

    /// <summary>
    /// True when any retention line carries impuesto code "001".
    /// </summary>
    private static bool ConRetencionIsr(CfdiDescargado c)
        => c.Impuestos.Any(i => i.Tipo == DescargaXML.Core.Cfdi.TipoImpuesto.Retencion
                             && i.Impuesto == "001");

    /// <summary>La cuenta ya registrada para el RFC que sigue en el catálogo y sirve para su
    /// papel.</summary>
    private static string? CuentaLigada(Contexto ctx, string rfc, PapelAltaTercero papel)
    {
        // Registered codes are tried in stored order, and the first one found in the catalog and
        // eligible for the role wins. Null if the RFC has none or none qualify.
        if (!ctx.CuentasRegistradas.TryGetValue(rfc, out var codigos)) return null;
        foreach (var codigo in codigos)
            if (ctx.PorCodigo.TryGetValue(codigo, out var c) && CuentaElegible(c, papel))
                return c.Codigo;
        return null;
    }

    private static bool CuentaElegible(CuentaCatalogoContable c, PapelAltaTercero papel)
        => c.Afectable && !c.EsBaja && EsDelPapel(c.CodigoAgrupador, papel);

    /// <summary>El rechazo de una cuenta elegida a mano, o null si vale. El orden: que exista,
    /// que sea afectable, que no esté de baja y que sea de su papel.</summary>
    private static string? MotivoCuentaElegida(CuentaCatalogoContable? c, PapelAltaTercero papel)
    {
        if (c is null) return MotivoCuentaNoExiste;
        if (!c.Afectable) return MotivoCuentaNoAfectable;
        if (c.EsBaja) return MotivoCuentaBaja;
        if (!EsDelPapel(c.CodigoAgrupador, papel)) return MotivoCuentaNoPapel;
        return null;
    }

    /// <summary>Por el código agrupador del SAT: 105 clientes, 201/202/205 proveedores.</summary>
    private static bool EsDelPapel(string? agrupador, PapelAltaTercero papel)
        => agrupador is not null && (papel == PapelAltaTercero.Cliente
            ? agrupador.StartsWith("105", StringComparison.Ordinal)
            : agrupador.StartsWith("201", StringComparison.Ordinal)
                || agrupador.StartsWith("202", StringComparison.Ordinal)
                || agrupador.StartsWith("205", StringComparison.Ordinal));

    /// <summary>
    /// Registry RFCs are normalized at load, so the normalized RFC matches regardless of case or
    /// spaces.
    /// </summary>
    private static bool EnPadron(Contexto ctx, string rfc, PapelAltaTercero papel)
        => papel == PapelAltaTercero.Proveedor ? ctx.RfcProveedores.Contains(rfc) : ctx.RfcClientes.Contains(rfc);

    /// <summary>El CFDI de referencia del tercero: el más reciente. Decide la moneda de la
    /// sugerencia y el nombre. Empate de fecha: el UUID en orden ordinal.</summary>
    private static CfdiDescargado? Referencia(Contexto ctx, string rfc, PapelAltaTercero papel)
        => ctx.Cfdis(rfc, papel)
            .OrderByDescending(c => c.FechaFlujo())
            .ThenBy(c => c.Uuid, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>
    /// The order is: requested name, then the issuer's name for suppliers or the receiver's name
    /// for clients, then empty.
    /// </summary>
    private static string NombreTercero(string? pedido, CfdiDescargado? refe, PapelAltaTercero papel)
    {
        if (!string.IsNullOrWhiteSpace(pedido)) return pedido.Trim();
        if (refe is null) return string.Empty;
        return (papel == PapelAltaTercero.Proveedor ? refe.NombreEmisor : refe.NombreReceptor)?.Trim() ?? string.Empty;
    }

    /// <summary>El aviso de que a la cuenta superior le quedan pocos lugares libres.</summary>
    private static string? AvisoLugares(string superior, int? lugares)
        => lugares is { } n && n < 100
            ? $"la cuenta superior {superior} tiene {n} lugares libres: quedan pocos"
            : null;

    /// <summary>
    /// Same proposal as for a row but with no currency or similar hint. Only the menu is kept.
    /// </summary>
    private static IReadOnlyList<CandidataCuentaSuperior> MenuDe(Contexto ctx, PapelAltaTercero papel)
        => PropuestaCuentaSuperior.Proponer(
            ctx.Cuentas, papel, monedaSat: null, codigoSuperiorParecido: null, ctx.Hoy, ctx.Estructura, ctx.Recientes.Cuentas).Menu;

    /// <summary>
    /// Null becomes empty, so empty-RFC checks work on missing values too.
    /// </summary>
    private static string Norm(string? valor) => (valor ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>La persona y el renglón del padrón que se proponen para un tercero, o lo que
    /// falta para crearlos.</summary>
    private sealed record PadronTercero(string? CodigoPersona, string? Faltante, DatosPadronProveedor? Proveedor, DatosPadronCliente? Cliente);

    /// <summary>Todo lo que se lee de la base en una corrida, cargado una sola vez.
    /// <para><see cref="PlanPersonas"/> es una sola instancia compartida por todo el lote, así
    /// que dos renglones nuevos no reciben la misma clave.</para></summary>
    private sealed class Contexto
    {
        /// <summary>
        /// The window's CFDIs grouped by normalized third-party RFC and role, built once in the
        /// constructor.
        /// </summary>
        private readonly Dictionary<(string Rfc, PapelAltaTercero Papel), List<CfdiDescargado>> _porTercero;

        public Contexto(
            Empresa empresa, string alias, DateTime hoy, CatalogoContableCompleto catalogo, PadronContable padron,
            CodigosRecientesAltas recientes, Dictionary<string, List<string>> registradas,
            IReadOnlyList<TerceroDiot> diot, IReadOnlyList<CfdiDescargado> cfdis)
        {
            Alias = alias;
            Hoy = hoy;
            Estructura = catalogo.EstructCta;
            Cuentas = catalogo.Cuentas;
            Recientes = recientes;
            CuentasRegistradas = registradas;
            // A copy of the registry's persons, so the batch can add proposed persons without
            // touching the loaded registry.
            Personas = padron.Personas.ToList();
            // Seeded with existing person codes and recently reserved ones, so new person codes
            // avoid both.
            PlanPersonas = PlanCodigoPersona.Para(padron.Personas.Select(p => p.Codigo), recientes.Personas);
            // Registry entries without an RFC are skipped, and the rest are normalized for exact
            // ordinal lookups.
            RfcProveedores = padron.Proveedores.Where(p => p.Rfc is not null).Select(p => Norm(p.Rfc!)).ToHashSet(StringComparer.Ordinal);
            RfcClientes = padron.Clientes.Where(c => c.Rfc is not null).Select(c => Norm(c.Rfc!)).ToHashSet(StringComparer.Ordinal);

            PorCodigo = new Dictionary<string, CuentaCatalogoContable>(StringComparer.Ordinal);
            CodigosCatalogo = new HashSet<string>(StringComparer.Ordinal);
            HijasDe = [];
            Planes = new Dictionary<string, PlanCodigoSubcuenta>(StringComparer.Ordinal);
            foreach (var c in catalogo.Cuentas)
            {
                // With duplicate codes, PorCodigo keeps the first account while CodigosCatalogo
                // still holds the code.
                PorCodigo.TryAdd(c.Codigo, c);
                CodigosCatalogo.Add(c.Codigo);
                if (c.IdCuentaSuperior is { } padre)
                {
                    // Child codes are grouped by the parent's numeric id, and PlanDe reads them by
                    // the parent's IdCuenta.
                    if (!HijasDe.TryGetValue(padre, out var lista)) HijasDe[padre] = lista = [];
                    lista.Add(c.Codigo);
                }
            }

            Diot = new Dictionary<string, TerceroDiot>(StringComparer.Ordinal);
            // The first record per normalized RFC wins.
            foreach (var t in diot)
                Diot.TryAdd(Norm(t.Rfc), t);

            var rfcEmpresa = Norm(empresa.Rfc);
            _porTercero = new Dictionary<(string, PapelAltaTercero), List<CfdiDescargado>>();
            foreach (var c in cfdis)
            {
                // The role follows who issued the CFDI. If the company issued it, the receiver is
                // a client; otherwise the issuer is a supplier.
                var emitidoPorMi = Norm(c.RfcEmisor) == rfcEmpresa;
                var papel = emitidoPorMi ? PapelAltaTercero.Cliente : PapelAltaTercero.Proveedor;
                var rfc = Norm(emitidoPorMi ? c.RfcReceptor : c.RfcEmisor);
                // Empty RFCs, the company's own RFC and the listed generic RFCs are not grouped as
                // third parties.
                if (rfc.Length == 0 || rfc == rfcEmpresa || RfcGenericos.Contains(rfc)) continue;
                if (!_porTercero.TryGetValue((rfc, papel), out var lista)) _porTercero[(rfc, papel)] = lista = [];
                lista.Add(c);
            }
        }

        public string Alias { get; }
        public DateTime Hoy { get; }
        public string? Estructura { get; }
        public IReadOnlyList<CuentaCatalogoContable> Cuentas { get; }
        public Dictionary<string, CuentaCatalogoContable> PorCodigo { get; }
        public HashSet<string> CodigosCatalogo { get; }
        public CodigosRecientesAltas Recientes { get; }
        public Dictionary<int, List<string>> HijasDe { get; }
        public Dictionary<string, PlanCodigoSubcuenta> Planes { get; }
        public Dictionary<string, List<string>> CuentasRegistradas { get; }
        public HashSet<string> RfcProveedores { get; }
        public HashSet<string> RfcClientes { get; }
        public Dictionary<string, TerceroDiot> Diot { get; }
        public List<PersonaPadron> Personas { get; }
        public PlanCodigoPersona PlanPersonas { get; }

        public IReadOnlyList<CfdiDescargado> Cfdis(string rfc, PapelAltaTercero papel)
            => _porTercero.TryGetValue((rfc, papel), out var c) ? c : [];

        /// <summary>
        /// Every RFC and role pair with at least one window CFDI. ListarAsync filters these by
        /// range and registry presence.
        /// </summary>
        public IEnumerable<(string Rfc, PapelAltaTercero Papel)> Terceros => _porTercero.Keys;
    }

    /// <summary>Lo que va a salir: renglones, códigos, archivos TXT y lo rechazado, cada
    /// colección en el mismo orden de la petición.</summary>
    private sealed class Lote
    {
        public List<RenglonAltaCuenta> Cuentas { get; } = [];
        public List<RenglonAltaPadron> Padron { get; } = [];
        public List<RechazoAlta> Rechazos { get; } = [];
        public List<CuentaNuevaTxt> TxtCuentas { get; } = [];
        public List<SubcuentaPropuesta> Subcuentas { get; } = [];
        public List<ProveedorPadronTxt> TxtProveedores { get; } = [];
        public List<ClientePadronTxt> TxtClientes { get; } = [];
        public List<CodigoGeneradoAlta> Codigos { get; } = [];
        /// <summary>
        /// Tracks RFC and role pairs already accepted for processing in this request, so repeats
        /// are rejected.
        /// </summary>
        public HashSet<(string Rfc, PapelAltaTercero Papel)> Vistos { get; } = [];
        public void Rechazar(string rfc, PapelAltaTercero papel, string motivo) => Rechazos.Add(new RechazoAlta(rfc, papel, motivo));
    }
}
