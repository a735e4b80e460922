using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Mcp;

/// <summary>Fachada de solo lectura sobre los servicios contables y financieros de
/// la aplicación. Nunca duplica una fórmula: delega en los mismos servicios que usa
/// la interfaz.</summary>
public sealed class FachadaAnalisisFinancieroMcp
{
    /// <summary>Tope inamovible de filas: no es un parámetro del contrato, ni el
    /// cliente puede pedirlo mayor.</summary>
    public const int TopeFilas = 200;

    /// <summary>Crea la fachada.</summary>
    /// <param name="db">Base de datos compartida.</param>
    /// <param name="estados">Estados financieros unificados.</param>
    /// <param name="revision">Revisión del mes.</param>
    /// <param name="consulta">Consulta de saldos y movimientos.</param>
    public FachadaAnalisisFinancieroMcp(AppDbContext db, EstadosFinancieros estados,
        RevisionContable revision, ConsultaContable consulta)
    {
        this.db = db;
        this.estados = estados;
        this.revision = revision;
        this.consulta = consulta;
    }

    /// <summary>Localiza la empresa dentro de los límites de acceso del usuario:
    /// un usuario solo ve las empresas que le han sido autorizadas.</summary>
    public async Task<Empresa?> EmpresaAsync(int? usuarioId, int empresaId, CancellationToken ct)
    {
        var acceso = new AccesoEmpresas(db, usuarioId);
        // Authorisation is checked before the lookup, so an unauthorised company and a missing one
        // both return null and look the same to the caller.
        if (!await acceso.PuedeAsync(empresaId, ct)) return null;
        return await db.Empresas.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == empresaId, ct);
    }

    /// <summary>Balance consolidado o comparativo (reusa el servicio unificado).</summary>
    public Task<ResultadoEstadosFinancieros> EstadosAsync(Empresa empresa, int? usuarioId,
        SolicitudEstadosFinancieros solicitud, CancellationToken ct) =>
        estados.GenerarAsync(empresa, usuarioId ?? 0, solicitud, ct);

    /// <summary>Revisión de indicios del mes.</summary>
    public Task<ResultadoRevisionContable> RevisionAsync(Empresa empresa, int? usuarioId,
        RangoMeses rango, string? baseAlias, CancellationToken ct) =>
        revision.RevisarAsync(empresa, usuarioId ?? 0, rango, baseAlias, ct, false);

    /// <summary>Saldos de las cuentas al corte con paginación.</summary>
    public async Task<SaldosContablesMcp> SaldosAsync(Empresa empresa, int anio, int mes,
        FiltroSaldosMcp filtro, string? baseSolicitada, string? cursor, int limite, CancellationToken ct)
    {
        // The fingerprint covers everything that selects rows but not the page size, so a cursor
        // stays valid if the client changes the limit. Accounts join in the order given, so the
        // same list reordered gives a different fingerprint, while a null list and an empty one
        // give the same.
        string huella = Huella("saldos", empresa.Id, baseSolicitada ?? "", anio, mes,
            filtro.Cuentas is null ? "" : string.Join(",", filtro.Cuentas),
            filtro.RangoDesde ?? "", filtro.RangoHasta ?? "", filtro.Agrupador ?? "");
        // No cursor means the first page. A cursor issued for another filter throws
        // CursorMcpInvalidoException.
        int posicion = cursor is null ? 0 : CursorAnalisisMcp.Leer(cursor, huella);

        PaginaSaldosContables p = await consulta.SaldosAlCorteAsync(empresa, anio, mes,
            new FiltroSaldos(filtro.Cuentas, filtro.RangoDesde, filtro.RangoHasta, filtro.Agrupador),
            baseSolicitada, posicion, limite, ct);

        // This advances by the requested limit, not by the rows returned. With a limit of 50 and
        // 120 accounts, cursors point at 50 and 100 and none follows. No cursor is issued when the
        // base did not resolve.
        string? siguiente = p.Base.Ok && posicion + limite < p.Total
            ? CursorAnalisisMcp.Escribir(posicion + limite, huella) : null;

        return new SaldosContablesMcp(Traducir(p.Base), p.Corte, p.Total,
            p.Cuentas.Select(c => new CuentaSaldoMcp(c.Codigo, c.Nombre, c.Tipo, c.Deudora,
                c.Agrupador, c.EsMayor, c.SaldoInicialAnio, c.SaldoAlCorte,
                c.Arrastrado, c.AnioOrigen)).ToList(),
            siguiente, p.Avisos);
    }

    /// <summary>Movimientos de una cuenta en orden estable con cursor.</summary>
    public async Task<MovimientosCuentaMcp> MovimientosAsync(Empresa empresa, string cuenta,
        RangoMeses rango, string? baseSolicitada, string? cursor, int limite, CancellationToken ct)
    {
        string huella = Huella("movimientos", empresa.Id, baseSolicitada ?? "",
            ConsultaContable.NormalizarCodigo(cuenta), rango.ToString());
        int posicion = cursor is null ? 0 : CursorAnalisisMcp.Leer(cursor, huella);

        PaginaMovimientosCuenta p = await consulta.MovimientosDeCuentaAsync(empresa, cuenta, rango,
            baseSolicitada, posicion, limite, ct);

        // This advances by the rows actually returned. A null Codigo gives no cursor even if Total
        // is positive.
        string? siguiente = p.Base.Ok && p.Codigo is not null
            && posicion + p.Movimientos.Count < p.Total
            ? CursorAnalisisMcp.Escribir(posicion + p.Movimientos.Count, huella) : null;

        return new MovimientosCuentaMcp(Traducir(p.Base), p.Codigo, p.Nombre, p.Total,
            p.Movimientos.Select(m => new MovimientoCuentaAnalisisMcp(m.Poliza, m.Fecha,
                m.Periodo, m.EsCargo, m.Importe, m.Concepto, m.ConceptoPoliza, m.Referencia)).ToList(),
            siguiente, p.Mensaje);
    }

    private static ResolucionBaseMcp Traducir(ResolucionBaseContable r) =>
        new(r.Alias, r.Estado, r.Mensaje, r.BasesParaElegir, r.Avisos);

    /// <summary>Huella del filtro: un cursor de un filtro no puede reutilizarse en
    /// otro. Incluye el código de la base solicitada para que cambiar de base
    /// también invalide el cursor.</summary>
    private static string Huella(params object[] partes)
    {
        // Invariant culture keeps numbers formatted alike on any server, and a null part becomes
        // an empty string.
        string texto = string.Join('|', partes.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture) ?? ""));
        // Only the first 16 hex characters (64 bits) are kept. Hex never contains '.', which the
        // cursor uses as its separator.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto)))[..16];
    }

    private readonly AppDbContext db;
    private readonly EstadosFinancieros estados;
    private readonly RevisionContable revision;
    private readonly ConsultaContable consulta;
}
