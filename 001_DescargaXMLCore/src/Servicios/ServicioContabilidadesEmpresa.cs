using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Servicios;

using DescargaXML.Core.Datos;
using DescargaXML.Core.Pendientes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

public sealed class ServicioContabilidadesEmpresa
{
    /// <summary>
    /// This is the same value as CriterioRevalidacion.MaximaEnCurso, not a separate setting.
    /// </summary>
    public static readonly TimeSpan DuracionMaximaRevalidacion = CriterioRevalidacion.MaximaEnCurso;

    private readonly AppDbContext _db;
    private readonly ILectorContabilidad _lector;
    private readonly ILectorEmpresasDalriren _lectorDalriren;
    private readonly ILectorAdd _lectorAdd;
    private readonly IBasesContablesEmpresa _bases;
    private readonly IEncoladorRevalidacionContable _encolador;
    private readonly IAvisoPendientes? _avisoPendientes;
    private readonly TimeProvider _reloj;

    public ServicioContabilidadesEmpresa(
        AppDbContext db,
        ILectorContabilidad lector,
        ILectorEmpresasDalriren lectorDalriren,
        ILectorAdd lectorAdd,
        IBasesContablesEmpresa bases,
        IEncoladorRevalidacionContable encolador,
        IAvisoPendientes? avisoPendientes = null,
        TimeProvider? reloj = null)
    {
        _db = db;
        _lector = lector;
        _lectorDalriren = lectorDalriren;
        _lectorAdd = lectorAdd;
        _bases = bases;
        _encolador = encolador;
        _avisoPendientes = avisoPendientes;
        // With no clock given, the system clock is used; every timestamp and expiry check here
        // reads _reloj.
        _reloj = reloj ?? TimeProvider.System;
    }

    // Liga la contabilidad al vuelo. Sin `usarParaAdd`, solo la primera contabilidad de una
    // empresa vacía es del ADD, y debe ser la misma que ya tiene; Para el ADD, elige esa otra:
    // la anterior deja de serlo (siguen ligadas y disponibles) y el ADD, sus datos y sus
    // avisos se rehacen con la nueva.
    public async Task AgregarAsync(int empresaId, string alias, bool usarParaAdd, int? usuarioId, CancellationToken ct = default)
    {
        alias = AliasValido(alias);
        var empresa = await CargarEmpresaAsync(empresaId, ct);
        await AsegurarSinRevalidacionEnCursoAsync(empresaId, ct);
        // A company without an ADD can only gain one through usarParaAdd, which makes this base
        // its ADD.
        if (!empresa.TieneAdd && !usarParaAdd)
            throw new InvalidOperationException("Para ligar una contabilidad, la empresa debe tener ADD. Márcala para el ADD y así pasa a tenerlo.");

        // No hay dos empresas ligadas a una misma contabilidad; la verificación del
        // índice único es la garantía final ante endpoints simultáneos.
        var duenoId = await _db.EmpresasBasesContables
            .Where(b => b.Alias.ToLower() == alias.ToLower()).Select(b => (int?)b.EmpresaId)
            .FirstOrDefaultAsync(ct);
        if (duenoId.HasValue)
            throw new InvalidOperationException(duenoId == empresaId
                ? $"La contabilidad {alias} ya está ligada a esta empresa."
                : $"La contabilidad {alias} ya está ligada a otra empresa.");

        var identidad = await LeerIdentidadValidaAsync(empresa, alias, ct);
        // LeerIdentidadValidaAsync has already rejected any value that does not parse as a GUID,
        // which backs the null-forgiving operator.
        var guid = IdentidadBaseContable.NormalizarGuid(identidad.GuidDsl)!;

        var vaciaLaEmpresa = !await _db.EmpresasBasesContables.AnyAsync(b => b.EmpresaId == empresaId, ct);
        bool esDelAdd;
        if (usarParaAdd)
        {
            await ValidarAddAsync(empresa, guid, alias, ct);
            esDelAdd = true;
        }
        else
        {
            // Only the first base of an empty company must match the GUID it already has; later
            // bases are linked as non-ADD whatever their GUID.
            if (vaciaLaEmpresa && !IgualGuid(guid, empresa.GuidEmpresaDalriren))
                throw new InvalidOperationException($"La contabilidad {alias} no es la del ADD de la empresa. Para usarla en su lugar, márcala para el ADD.");
            esDelAdd = vaciaLaEmpresa; // la primera contabilidad de una empresa vacía es la del ADD
        }

        var ahora = _reloj.GetUtcNow().UtcDateTime;
        // True only when the ADD GUID really changes; relinking the same GUID leaves loaded
        // documents untouched.
        var cambiaAdd = esDelAdd && !IgualGuid(empresa.GuidEmpresaDalriren, guid);

        // Unmarking, the insert, the company GUID and the reset of loaded documents commit
        // together; disposing without a commit rolls all of them back.
        var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // The old ADD row is unmarked and saved first, so two rows marked for the ADD never
            // reach the database together.
            if (esDelAdd)
                await DesmarcarAddAsync(empresaId, ct);

            _db.EmpresasBasesContables.Add(new EmpresaBaseContable
            {
                EmpresaId = empresaId,
                Alias = alias,
                GuidDslRegistrado = guid,
                RfcRegistrado = IdentidadBaseContable.NormalizarRfc(identidad.Rfc),
                EsDelAdd = esDelAdd,
                Origen = OrigenBaseContable.ElegidaPorUsuario,
                LigadaUtc = ahora,
                LigadaPorUsuarioId = usuarioId,
                Estado = EstadoBaseContable.Vigente,
                GuidDslVisto = guid,
                UltimaRevisionUtc = ahora
            });
            if (esDelAdd)
                empresa.GuidEmpresaDalriren = guid;

            await GuardarAsync(ct);
            if (cambiaAdd)
                await DevolverCargadosAPendienteAsync(empresaId, ct);
            await tx.CommitAsync(ct);

            // Runs after the commit: if it fails, for example on enqueueing, the link stays saved.
            await CerrarCambioAsync(empresa, $"Se ligó la contabilidad {alias}", usuarioId, ct);
        }
        finally { await tx.DisposeAsync(); }
    }

    // Desliga una contabilidad al vuelo. La del ADD no se quita sola: si se va, otra pasa
    // a ser del ADD o se elimina la empresa.
    public async Task QuitarAsync(int empresaId, string alias, int? usuarioId, CancellationToken ct = default)
    {
        alias = AliasValido(alias);
        var empresa = await CargarEmpresaAsync(empresaId, ct);
        await AsegurarSinRevalidacionEnCursoAsync(empresaId, ct);
        var fila = await BuscarFilaAsync(empresaId, alias, ct)
            ?? throw new InvalidOperationException($"La contabilidad {alias} no está ligada a esta empresa.");
        // The ADD base can only leave after the ADD has moved to another base.
        if (fila.EsDelAdd)
            throw new InvalidOperationException("La contabilidad del ADD no se quita; elige otra para el ADD o elimina la empresa.");

        _db.EmpresasBasesContables.Remove(fila);
        await GuardarAsync(ct);
        await CerrarCambioAsync(empresa, $"Se quitó la contabilidad {alias}", usuarioId, ct);
    }

    // Pasa el ADD a otra contabilidad ya ligada a la empresa.
    public async Task UsarParaAddAsync(int empresaId, string alias, int? usuarioId, CancellationToken ct = default)
    {
        alias = AliasValido(alias);
        var empresa = await CargarEmpresaAsync(empresaId, ct);
        await AsegurarSinRevalidacionEnCursoAsync(empresaId, ct);
        var fila = await BuscarFilaAsync(empresaId, alias, ct)
            ?? throw new InvalidOperationException($"La contabilidad {alias} no está ligada a esta empresa.");
        if (fila.EsDelAdd)
            throw new InvalidOperationException($"La contabilidad {alias} ya es la del ADD.");

        var identidad = await LeerIdentidadValidaAsync(empresa, alias, ct);
        var guid = IdentidadBaseContable.NormalizarGuid(identidad.GuidDsl)!;
        // A base whose identifier changed must be accepted first, so the ADD never points at a
        // GUID other than the registered one.
        if (fila.GuidDslRegistrado != null && !IgualGuid(fila.GuidDslRegistrado, guid))
            throw new InvalidOperationException($"La contabilidad {alias} cambió de identificador; revísala en su aviso antes de usarla para el ADD.");
        await ValidarAddAsync(empresa, guid, alias, ct);

        var cambiaAdd = !IgualGuid(empresa.GuidEmpresaDalriren, guid);

        var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            await DesmarcarAddAsync(empresaId, ct);
            fila.EsDelAdd = true;
            // These only fill values missing from the row; a registered GUID that is present
            // already equals guid by the check above.
            fila.GuidDslRegistrado ??= guid;
            fila.RfcRegistrado ??= IdentidadBaseContable.NormalizarRfc(identidad.Rfc);
            empresa.GuidEmpresaDalriren = fila.GuidDslRegistrado;
            await GuardarAsync(ct);
            if (cambiaAdd)
                await DevolverCargadosAPendienteAsync(empresaId, ct);
            await tx.CommitAsync(ct);

            await CerrarCambioAsync(empresa, $"Se eligió la contabilidad {alias} para el ADD", usuarioId, ct);
        }
        finally { await tx.DisposeAsync(); }
    }

    // Registra el identificador nuevo de una contabilidad cuyo identificador cambió. Si es
    // la del ADD, el ADD nuevo se valida y la empresa pasa a usarlo.
    public async Task AceptarIdentificadorAsync(int empresaId, string alias, int? usuarioId, CancellationToken ct = default)
    {
        alias = AliasValido(alias);
        var empresa = await CargarEmpresaAsync(empresaId, ct);
        await AsegurarSinRevalidacionEnCursoAsync(empresaId, ct);
        var fila = await BuscarFilaAsync(empresaId, alias, ct)
            ?? throw new InvalidOperationException($"La contabilidad {alias} no está ligada a esta empresa.");
        if (fila.Estado != EstadoBaseContable.IdentificadorCambiado)
            throw new InvalidOperationException("Solo se acepta un identificador nuevo en una contabilidad con el identificador cambiado.");

        var identidad = await LeerIdentidadValidaAsync(empresa, alias, ct);
        var guid = IdentidadBaseContable.NormalizarGuid(identidad.GuidDsl)!;
        // Only the ADD base needs the ADD lookup; other bases just take the new identifier and
        // RFC.
        if (fila.EsDelAdd)
            await ValidarAddAsync(empresa, guid, alias, ct);
        var cambiaAdd = fila.EsDelAdd && !IgualGuid(empresa.GuidEmpresaDalriren, guid);

        var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            fila.GuidDslRegistrado = guid;
            fila.RfcRegistrado = IdentidadBaseContable.NormalizarRfc(identidad.Rfc);
            if (fila.EsDelAdd)
                empresa.GuidEmpresaDalriren = guid;
            await GuardarAsync(ct);
            if (cambiaAdd)
                await DevolverCargadosAPendienteAsync(empresaId, ct);
            await tx.CommitAsync(ct);

            await CerrarCambioAsync(empresa, $"Se aceptó el identificador nuevo de la contabilidad {alias}", usuarioId, ct);
        }
        finally { await tx.DisposeAsync(); }
    }

    // Botón "Volver a revisar" de un aviso.
    public async Task SolicitarRevalidacionAsync(int empresaId, string motivo, int? usuarioId, CancellationToken ct = default)
    {
        // A deletion blocks the request, but a revalidation in progress does not: it is flagged to
        // repeat instead.
        await AsegurarSinEliminacionAsync(empresaId, ct);
        await SolicitarRevalidacionSinRevisarAsync(empresaId, motivo, usuarioId, ct);
    }

    private async Task SolicitarRevalidacionSinRevisarAsync(int empresaId, string motivo, int? usuarioId, CancellationToken ct)
    {
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        // Las revalidaciones vencidas se cierran antes, para que no bloqueen una solicitud nueva.
        await CriterioRevalidacion.CerrarVencidasAsync(_db, empresaId, ahora, ct);

        // Si ya hay una activa sin terminar, se reutiliza y se marca para repetir al
        // terminar: así el cambio nuevo no se pierde.
        var activaId = await _db.RevalidacionesContables.AsNoTracking()
            .Where(r => r.EmpresaId == empresaId).Where(CriterioRevalidacion.Activa(ahora))
            .OrderBy(r => r.Id).Select(r => (int?)r.Id).FirstOrDefaultAsync(ct);
        // The update checks TerminadaUtc again, so a run that finished after the read updates 0
        // rows and a new request is created.
        if (activaId != null && await _db.RevalidacionesContables
                .Where(r => r.Id == activaId && r.TerminadaUtc == null)
                .ExecuteUpdateAsync(s => s.SetProperty(r => r.RepetirAlTerminar, true), ct) > 0)
            return;

        var nueva = new RevalidacionContable
        {
            EmpresaId = empresaId,
            Motivo = motivo.Length <= 200 ? motivo : motivo[..200],
            SolicitadaUtc = ahora,
            SolicitadaPorUsuarioId = usuarioId
        };
        _db.RevalidacionesContables.Add(nueva);
        await _db.SaveChangesAsync(ct);

        // Enqueueing comes after the save because it needs the generated Id.
        try { _encolador.Encolar(nueva.Id); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // El cambio ya quedó guardado: cerrar la solicitud y decirlo es mejor que un
            // error que sugiera rehacerlo. El botón "Volver a revisar" la pide.
            nueva.TerminadaUtc = _reloj.GetUtcNow().UtcDateTime;
            var detalle = "No se pudo encolar: " + ex.Message;
            // A 5000-character detail is cut to its first 4000.
            nueva.Error = detalle.Length <= 4000 ? detalle : detalle[..4000];
            // CancellationToken.None keeps a cancellation from leaving the request open without
            // its error.
            await _db.SaveChangesAsync(CancellationToken.None);
            throw new InvalidOperationException(
                "El cambio se guardó, pero no se pudo encolar la revalidación. Usa Volver a revisar para pedirla de nuevo.", ex);
        }
    }

    /// <summary>
    /// Expired runs are closed first, so one stuck past its limit no longer counts as active.
    /// </summary>
    public async Task<bool> HayRevalidacionActivaAsync(int empresaId, CancellationToken ct = default)
    {
        var ahora = _reloj.GetUtcNow().UtcDateTime;
        await CriterioRevalidacion.CerrarVencidasAsync(_db, empresaId, ahora, ct);
        return await _db.RevalidacionesContables.Where(r => r.EmpresaId == empresaId)
            .AnyAsync(CriterioRevalidacion.Activa(ahora), ct);
    }

    /// <summary>
    /// This only reads and does not close expired runs.
    /// </summary>
    public Task<bool> HayRevalidacionEnCursoAsync(int empresaId, CancellationToken ct = default) =>
        _db.RevalidacionesContables.Where(r => r.EmpresaId == empresaId)
            .AnyAsync(CriterioRevalidacion.EnCurso(_reloj.GetUtcNow().UtcDateTime), ct);

    // Un cambio de contabilidad del ADD puede dejar documentos de una base anterior ya
    // llevados; se vuelven a poder llevar contra la nueva por la vía normal.
    private async Task DevolverCargadosAPendienteAsync(int empresaId, CancellationToken ct)
    {
        // These bulk updates run inside the caller's open transaction and skip the change tracker,
        // so entities already loaded keep their old state.
        await _db.Cfdis.Where(c => c.EmpresaId == empresaId && c.Estado == EstadoCfdi.CargadoDalriren)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.Estado, EstadoCfdi.Descargado)
                .SetProperty(c => c.EstatusAdd, (string?)null), ct);
        await _db.Retenciones.Where(r => r.EmpresaId == empresaId && r.EstadoCarga == EstadoCfdi.CargadoDalriren)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.EstadoCarga, EstadoCfdi.Descargado)
                .SetProperty(r => r.GuidDocumentAdd, (string?)null), ct);
    }

    private async Task GuardarAsync(CancellationToken ct)
    {
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException ex)
        {
            // Las comprobaciones previas no cubren escrituras simultáneas; el índice queda
            // como la defensa final (dos ADD, dos alias, etc.).
            throw new InvalidOperationException(MensajeDeIndice(ex), ex);
        }
    }

    /// <summary>
    /// Matches index or column names in the provider's message, in this order. A message that names
    /// both GuidEmpresaDalriren and EmpresaId gives the ADD-in-use text.
    /// </summary>
    internal static string MensajeDeIndice(DbUpdateException ex)
    {
        var detalle = ex.InnerException?.Message ?? ex.Message;
        if (detalle.Contains("GuidEmpresaDalriren", StringComparison.OrdinalIgnoreCase))
            return "Ese ADD ya lo usa otra empresa.";
        if (detalle.Contains("_Alias", StringComparison.OrdinalIgnoreCase)
            || detalle.Contains("BasesContables.Alias", StringComparison.OrdinalIgnoreCase))
            return "Esa contabilidad ya está ligada a una empresa.";
        if (detalle.Contains("EmpresaId", StringComparison.OrdinalIgnoreCase)
            || detalle.Contains("EsDelAdd", StringComparison.OrdinalIgnoreCase))
            return "La contabilidad del ADD cambió al mismo tiempo. Recarga la página e intenta de nuevo.";
        // Any other constraint falls back to a generic concurrent-change message.
        return "No se pudo guardar el cambio porque otra persona modificó las contabilidades al mismo tiempo. Recarga la página e intenta de nuevo.";
    }

    public Task<bool> HayEliminacionEnCursoAsync(int empresaId, CancellationToken ct = default) =>
        ServicioEliminacionEmpresa.HayEliminacionVigenteAsync(_db, empresaId, _reloj.GetUtcNow().UtcDateTime, ct);

    private async Task AsegurarSinEliminacionAsync(int empresaId, CancellationToken ct)
    {
        if (await HayEliminacionEnCursoAsync(empresaId, ct))
            throw new InvalidOperationException("La empresa se está eliminando; la sección Contabilidad no se puede cambiar mientras tanto.");
    }

    /// <summary>
    /// Deletion is checked first, so its message wins when both apply.
    /// </summary>
    private async Task AsegurarSinRevalidacionEnCursoAsync(int empresaId, CancellationToken ct)
    {
        await AsegurarSinEliminacionAsync(empresaId, ct);

        if (await HayRevalidacionEnCursoAsync(empresaId, ct))
            throw new InvalidOperationException("Espera a que termine la revalidación en curso.");
    }

    private async Task<Empresa> CargarEmpresaAsync(int empresaId, CancellationToken ct) =>
        await _db.Empresas.FirstOrDefaultAsync(e => e.Id == empresaId, ct)
        ?? throw new InvalidOperationException("No existe la empresa.");

    private async Task<EmpresaBaseContable?> BuscarFilaAsync(int empresaId, string alias, CancellationToken ct) =>
        await _db.EmpresasBasesContables.FirstOrDefaultAsync(
            b => b.EmpresaId == empresaId && b.Alias.ToLower() == alias.ToLower(), ct);

    private static string AliasValido(string alias)
    {
        // Null is treated as empty; surrounding spaces are removed before validating, and the
        // trimmed alias is the one stored.
        var a = (alias ?? string.Empty).Trim();
        if (!NombreBaseContable.EsValido(a))
            throw new InvalidOperationException("El nombre de la contabilidad no es válido.");
        return a;
    }

    // La identidad se lee antes de guardar nada: una base sin GUID válido o de otro RFC
    // no se puede registrar.
    private async Task<IdentidadBaseContable> LeerIdentidadValidaAsync(Empresa empresa, string alias, CancellationToken ct)
    {
        var identidad = await _lector.LeerIdentidadAsync(alias, ct);
        switch (identidad.Estado)
        {
            case EstadoIdentidadBase.NoExiste: throw new InvalidOperationException($"No existe la contabilidad {alias} en este servidor.");
            case EstadoIdentidadBase.SinPermiso: throw new InvalidOperationException($"La app no tiene permiso de lectura en {alias}; pídelo y vuelve a intentar.");
            case EstadoIdentidadBase.NoSeLee: throw new InvalidOperationException($"No se pudo leer {alias}; intenta de nuevo.");
        }
        // Parses the normalized form, the same string that is later stored.
        if (!Guid.TryParse(IdentidadBaseContable.NormalizarGuid(identidad.GuidDsl), out _))
            throw new InvalidOperationException($"La contabilidad {alias} no tiene un GUID válido en Parámetros.");
        if (!BasesContablesEmpresa.RfcCoincide(empresa.Rfc, identidad.Rfc))
        {
            var rfcBase = IdentidadBaseContable.NormalizarRfc(identidad.Rfc) ?? "(sin RFC)";
            throw new InvalidOperationException($"La contabilidad {alias} es del RFC {rfcBase} y la empresa es {empresa.Rfc}.");
        }
        return identidad;
    }

    private async Task ValidarAddAsync(Empresa empresa, string guid, string alias, CancellationToken ct)
    {
        if (!await _lectorAdd.ExisteAddAsync(guid, ct))
            throw new InvalidOperationException($"No encontré el ADD de la contabilidad {alias} en este servidor (GUID {guid}).");

        // Un ADD compartido no tiene sentido: la misma contabilidad no es de dos empresas.
        if (await _db.Empresas.AnyAsync(e => e.Id != empresa.Id && e.GuidEmpresaDalriren != "" && e.GuidEmpresaDalriren.ToLower() == guid.ToLower(), ct))
            throw new InvalidOperationException("Ese ADD ya lo usa otra empresa.");

        var dirDalriren = await _lectorDalriren.BuscarAsync(guid, ct);
        if (dirDalriren is null)
            throw new InvalidOperationException("No encontré esa empresa en el directorio del ADD.");
        // Spaces inside the directory RFC are removed before normalizing and comparing.
        var rfcAdd = IdentidadBaseContable.NormalizarRfc(dirDalriren.Rfc?.Replace(" ", string.Empty));
        if (rfcAdd is null)
            throw new InvalidOperationException($"El ADD de la contabilidad {alias} no trae RFC; no se puede verificar que sea de esta empresa.");
        if (!BasesContablesEmpresa.RfcCoincide(empresa.Rfc, rfcAdd))
            throw new InvalidOperationException($"El ADD de la contabilidad {alias} es del RFC {rfcAdd} y la empresa es {empresa.Rfc}.");
    }

    // Quita la marca del ADD a las contabilidades de la empresa; el cambio queda dentro de
    // la transacción de quien llama.
    private async Task DesmarcarAddAsync(int empresaId, CancellationToken ct)
    {
        var filas = await _db.EmpresasBasesContables
            .Where(b => b.EmpresaId == empresaId && b.EsDelAdd)
            .ToListAsync(ct);
        // With nothing marked, no save runs.
        if (filas.Count == 0)
            return;
        foreach (var b in filas)
            b.EsDelAdd = false;
        // Saved now, apart from the caller's insert, so the unmarking reaches the database first.
        await GuardarAsync(ct);
    }

    // Todo cambio de las bases de una empresa cierra con estas tres cosas, en este orden:
    // se vuelven a consultar los datos de la empresa, se reevalúa el aviso de pendientes y
    // se pide la revalidación.
    private async Task CerrarCambioAsync(Empresa empresa, string motivo, int? usuarioId, CancellationToken ct)
    {
        // A forced new query, so the next steps see the change just committed.
        await _bases.ObtenerAsync(empresa, ct, sinCache: true);
        // With no pending-notice service, this step is skipped.
        _avisoPendientes?.Reevaluar([empresa.Id], FuentePendientes.Contabilizacion);
        await SolicitarRevalidacionSinRevisarAsync(empresa.Id, motivo, usuarioId, ct);
    }

    private static bool IgualGuid(string? a, string? b) =>
        string.Equals(IdentidadBaseContable.NormalizarGuid(a), IdentidadBaseContable.NormalizarGuid(b), StringComparison.OrdinalIgnoreCase);
}
