/*
 * Produces the accounting cross-check report for the MCP tool. It checks the user's access to the
 * company, loads the company without tracking, runs the CruceContable engine over the requested
 * range, and then projects the result. Armar is static and never touches the database, so it can
 * project any ResultadoCruce by itself. Each call fills only the one section the request asks for.
 * List sections are paged with a cursor that is read against a fingerprint of the current query.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using Texto = DescargaXML.Core.Servicios.TextosBaseContable;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Pegamento entre la herramienta MCP de cruce contable y el motor del reporte. Devuelve el
/// reporte con sus avisos, incluidos los de las bases contables.
/// </summary>
public sealed class FachadaCruceContableMcp
{
    private readonly AppDbContext _db;
    private readonly CruceContable _cruce;

    public FachadaCruceContableMcp(AppDbContext db, CruceContable cruce)
    {
        _db = db;
        _cruce = cruce;
    }

    /// <summary>
    /// Genera el cruce y lo devuelve proyectado. Null cuando el usuario no tiene acceso a la
    /// empresa o cuando ya no existe.
    /// </summary>
    public async Task<CruceContableMcp?> ConsultarAsync(int? usuarioId, int empresaId, PeticionCruceMcp peticion, CancellationToken ct)
    {
        // A missing company and a denied user both give null, so the caller cannot tell the two
        // cases apart; the access check runs before the company lookup.
        if (!await new AccesoEmpresas(_db, usuarioId).PuedeAsync(empresaId, ct))
            return null;
        var empresa = await _db.Empresas.AsNoTracking().FirstOrDefaultAsync(e => e.Id == empresaId, ct);
        if (empresa == null) return null;
        // A null user id goes to the engine as 0, while the access check above still receives the
        // null.
        var resultado = await _cruce.GenerarAsync(empresa, usuarioId ?? 0, peticion.Rango, ct);
        return Armar(resultado, peticion, empresaId, empresa.Rfc);
    }

    /// <summary>
    /// Proyección pura del resultado, sin acceso a BD.
    /// </summary>
    public static CruceContableMcp Armar(ResultadoCruce resultado, PeticionCruceMcp peticion,
        int empresaId, string rfc)
    {
        // Base warnings are collected before the early return, so they appear whether or not the
        // result has figures; the report's own warnings are appended only further down.
        var avisos = new List<string>();
        foreach (var a in resultado.AvisosBases)
            avisos.Add(Texto.Aviso(a, "Revisa la sección Contabilidad de la empresa."));

        var seccion = CodigosCruceMcp.Codigo(peticion.Seccion);

        // Sin cifras: solo el estado, el mensaje y los avisos de las bases, sin totales.
        if (!resultado.TieneCifras)
            return new CruceContableMcp(
                empresaId,
                rfc,
                peticion.Desde,
                peticion.Hasta,
                seccion,
                CodigosCruceMcp.Codigo(resultado.Estado),
                resultado.Mensaje,
                Array.Empty<string>(),
                avisos,
                null, null, null, null, null);

        foreach (var a in resultado.Avisos)
            avisos.Add(a.Texto);

        // With no cursor the page starts at 0; otherwise CursorCruceMcp.Leer decodes the position
        // using this request's fingerprint.
        var huella = Huella(empresaId, peticion);
        var posicion = peticion.Cursor == null ? 0 : CursorCruceMcp.Leer(peticion.Cursor, huella);

        ResumenCruceMcp? resumen = null;
        PaginaCruceMcp<CuentaCruceMcp>? auxiliar = null;
        PaginaCruceMcp<CfdiCruceMcp>? cfdi = null;
        PaginaCruceMcp<MovimientoSinUuidMcp>? movsSinUuid = null;
        PaginaCruceMcp<UuidDesconocidoMcp>? uuidsDeslinde = null;

        // Only the requested section is built and the other four stay null. Resumen ignores the
        // cursor, and a Seccion value not listed here leaves every payload null while the state is
        // still "ok".
        switch (peticion.Seccion)
        {
            case SeccionCruceMcp.Resumen:
                resumen = ProyectarResumen(resultado.Resumen);
                break;
            case SeccionCruceMcp.Auxiliar:
                // Auxiliar filters only by Cuenta and ignores Estado, but Estado still feeds the
                // fingerprint.
                var cuentas = resultado.Cuentas
                    .Where(c => CoincideCuenta(c, peticion.Cuenta))
                    .ToList();
                auxiliar = Paginar(cuentas, ProyectarCuenta, posicion, peticion, huella);
                break;
            case SeccionCruceMcp.Cfdi:
                // Estado is compared as a code string against CodigosCruceMcp.Codigo of each
                // item's state, and null disables the filter; MovimientosSinUuid below is not
                // filtered at all.
                var cfdis = resultado.Cfdis
                    .Where(c => peticion.Estado == null || CodigosCruceMcp.Codigo(c.Estado) == peticion.Estado)
                    .ToList();
                cfdi = Paginar(cfdis, ProyectarCfdi, posicion, peticion, huella);
                break;
            case SeccionCruceMcp.MovimientosSinUuid:
                movsSinUuid = Paginar(resultado.MovimientosSinUuid.ToList(), ProyectarMovimientoSinUuid,
                    posicion, peticion, huella);
                break;
            case SeccionCruceMcp.UuidDesconocidos:
                var uuids = resultado.UuidsDesconocidos
                    .Where(u => peticion.Estado == null || CodigosCruceMcp.Codigo(u.Estado) == peticion.Estado)
                    .ToList();
                uuidsDeslinde = Paginar(uuids, ProyectarUuid, posicion, peticion, huella);
                break;
        }

        return new CruceContableMcp(
            empresaId,
            rfc,
            peticion.Desde,
            peticion.Hasta,
            seccion,
            "ok",
            null,
            resultado.BasesLeidas,
            avisos,
            resumen, auxiliar, cfdi, movsSinUuid, uuidsDeslinde);
    }

    /// <summary>
    /// Normaliza una cuenta para compararla: sin espacios ni guiones y en minúsculas.
    /// </summary>
    public static string NormalizarCuenta(string? texto)
        => new(texto!.Where(c => !char.IsWhiteSpace(c) && c != '-').Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Null keeps every account. An empty search also keeps every account, because it normalizes to
    /// "" and every string contains "". The match is a substring test on either Codigo or
    /// CodigoCrudo after normalizing. For example, "105-01" becomes "10501", which is found in
    /// "105-01-003" normalized to "10501003".
    /// </summary>
    private static bool CoincideCuenta(CuentaAuxiliarCruce cuenta, string? cuentaBuscada)
    {
        if (cuentaBuscada == null) return true;
        var buscada = NormalizarCuenta(cuentaBuscada);
        return NormalizarCuenta(cuenta.Codigo).Contains(buscada, StringComparison.Ordinal)
            || NormalizarCuenta(cuenta.CodigoCrudo).Contains(buscada, StringComparison.Ordinal);
    }

    /// <summary>
    /// The empresa id, range, section code, estado and raw cuenta are joined with '|', hashed with
    /// SHA-256, and the first 16 uppercase hex characters (8 bytes) are kept. Limite is not part of
    /// it, so the page size can change between pages. Cuenta is not normalized here, so "105-01"
    /// and "10501" give different fingerprints.
    /// </summary>
    private static string Huella(int empresaId, PeticionCruceMcp p) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join('|', empresaId, p.Rango, CodigosCruceMcp.Codigo(p.Seccion),
                p.Estado ?? "", p.Cuenta ?? "")))).Substring(0, 16);

    /// <summary>
    /// Proyecta una página de lo filtrado. El total cuenta todo lo filtrado, no solo la página,
    /// y el cursor siguiente solo se escribe si quedan elementos.
    /// </summary>
    private static PaginaCruceMcp<TOut> Paginar<TIn, TOut>(IReadOnlyList<TIn> filtrados,
        Func<TIn, TOut> proyectar, int posicion, PeticionCruceMcp p, string huella)
    {
        // Take 25 filtered items with Limite 10: position 0 yields items 0–9 and a cursor for 10.
        // Position 20 yields items 20–24, and consumidos is 30, which is not below 25, so there is
        // no next cursor.
        var items = filtrados.Skip(posicion).Take(p.Limite).Select(proyectar).ToList();
        var consumidos = posicion + p.Limite;
        string? siguiente = consumidos < filtrados.Count ? CursorCruceMcp.Escribir(consumidos, huella) : null;
        return new PaginaCruceMcp<TOut>(items, filtrados.Count, siguiente);
    }

    /// <summary>
    /// The summary is dereferenced with !, so this relies on Resumen being present whenever the
    /// result reaches this path with the Resumen section.
    /// </summary>
    private static ResumenCruceMcp ProyectarResumen(ResumenCruce? s) => new(
        s!.Grupos.Select(g => new TotalGrupoMcp(
            g.Grupo, CodigosCruceMcp.Codigo(g.Lado), g.Cuentas,
            g.SaldoInicial, g.Cargos, g.Abonos, g.SaldoFinal)).ToList(),
        s.CuentasAuxiliar, s.CuentasSinCuadrar, s.MovimientosAuxiliar,
        s.Cfdis.Select(t => new TotalCfdiMcp(
            t.Sentido, t.Tipo, CodigosCruceMcp.Codigo(t.Estado), t.Conteo, t.TotalMxn)).ToList(),
        s.CfdiTotal, s.MovimientosSinUuid, s.CargosSinUuid, s.AbonosSinUuid,
        s.UuidDesconocidos, s.Cancelados, s.SinXml, s.SoloEnAdd, s.UuidRenglones);

    private static CuentaCruceMcp ProyectarCuenta(CuentaAuxiliarCruce c) =>
        new(c.Base, c.Codigo, c.Nombre, c.Grupo, CodigosCruceMcp.Codigo(c.Lado),
            c.EsMonedaExtranjera, c.EsBaja, c.SaldoInicial, c.Cargos, c.Abonos, c.SaldoFinal,
            c.SaldosSinCuadrar, c.SaldosCalculados, c.Movimientos.Select(ProyectarMovimientoCuenta).ToList());

    /// <summary>
    /// OrigenUuid.Ninguno is sent as null rather than as a code.
    /// </summary>
    private static MovimientoCuentaMcp ProyectarMovimientoCuenta(MovimientoCruce m) => new(
        EtiquetasCruceContable.Poliza(m.TipoPoliza, m.Folio),
        m.FechaPoliza,
        EtiquetasCruceContable.Periodo(m.Periodo, m.PeriodoTexto),
        m.EsCargo,
        m.Importe,
        m.Concepto,
        m.ConceptoPoliza,
        m.Referencia,
        m.Uuids,
        m.OrigenUuid == OrigenUuidMovimiento.Ninguno ? null : CodigosCruceMcp.Codigo(m.OrigenUuid),
        m.TocaBanco);

    private static MovimientoSinUuidMcp ProyectarMovimientoSinUuid(MovimientoCruce m) => new(
        m.Base, m.CodigoCuenta, m.NombreCuenta, m.Grupo, CodigosCruceMcp.Codigo(m.Lado),
        EtiquetasCruceContable.Poliza(m.TipoPoliza, m.Folio),
        m.FechaPoliza,
        EtiquetasCruceContable.Periodo(m.Periodo, m.PeriodoTexto),
        m.EsCargo, m.Importe, m.Concepto, m.ConceptoPoliza, m.Referencia, m.TocaBanco);

    /// <summary>
    /// ViaCruce.Ninguna becomes null. Both Polizas and PolizasVia go through the same
    /// ProyectarPoliza projection.
    /// </summary>
    private static CfdiCruceMcp ProyectarCfdi(CfdiCruce c) => new(
        c.CfdiId, c.Uuid, c.Tipo, c.Sentido, c.MetodoPago, c.SerieFolio, c.Fecha,
        c.FechaPago, c.RfcContraparte, c.NombreContraparte, c.Moneda, c.Total, c.TotalMxn,
        CodigosCruceMcp.Codigo(c.Estado),
        c.Via == ViaCruce.Ninguna ? null : CodigosCruceMcp.Codigo(c.Via),
        c.EsNotaCredito,
        c.PagadoBanco, c.PorLiquidar,
        c.PagadoBancoMxn, c.PorLiquidarMxn,
        c.Polizas.Select(ProyectarPoliza).ToList(),
        c.PolizasVia.Select(ProyectarPoliza).ToList(),
        c.ComplementoEnBanco);

    private static PolizaCruceMcp ProyectarPoliza(PolizaCruce p) =>
        new(p.Base, EtiquetasCruceContable.Poliza(p.TipoPoliza, p.Folio), p.Fecha,
            EtiquetasCruceContable.Periodo(p.Periodo, p.PeriodoTexto), p.TocaBanco);

    /// <summary>
    /// The origin label is chosen in this order: "movimiento_auxiliar" when any account is
    /// attached, otherwise "movimiento" when EsMovimiento is set, otherwise "poliza".
    /// </summary>
    private static UuidDesconocidoMcp ProyectarUuid(UuidDesconocidoCruce u) => new(
        u.Uuid, CodigosCruceMcp.Codigo(u.Estado), u.Base,
        EtiquetasCruceContable.Poliza(u.TipoPoliza, u.Folio), u.FechaPoliza,
        EtiquetasCruceContable.Periodo(u.Periodo, u.PeriodoTexto), u.TocaBanco,
        u.Cuentas.Count > 0 ? "movimiento_auxiliar" : u.EsMovimiento ? "movimiento" : "poliza",
        u.Cuentas.Select(c => new CuentaUuidMcp(c.Codigo, c.Nombre, c.EsCargo, c.Importe)).ToList());
}
