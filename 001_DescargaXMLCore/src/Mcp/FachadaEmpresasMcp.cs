/*
 * Serves company data to MCP callers, limited to the companies the given user may access.
 * ListarEmpresasAsync gets the allowed ids from AccesoEmpresas, then returns the matching
 * companies sorted by RazonSocial, each flagged for whether certificate, private key and encrypted
 * password are all present and whether GuidEmpresaDalriren is non-blank. TableroAsync checks
 * access first, builds the monthly dashboard through TableroEmpresa, and pairs its per-month net
 * and VAT rows into MesMcp entries with summed totals.
 */
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Despacho;
using DescargaXML.Core.Reportes;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Mcp;

/// <summary>Empresas del MCP: listar y tablero mensual.</summary>
public sealed class FachadaEmpresasMcp
{
    private readonly AppDbContext db;
    private readonly TableroEmpresa tablero;

    public FachadaEmpresasMcp(AppDbContext db, TableroEmpresa tablero)
    {
        this.db = db;
        this.tablero = tablero;
    }

    public async Task<ListaEmpresasMcp> ListarEmpresasAsync(int? usuarioId, CancellationToken ct)
    {
        var acceso = new AccesoEmpresas(db, usuarioId);
        // The ids are materialized before the query so Contains filters against a fixed list of
        // allowed ids.
        var permitidas = (await acceso.PermitidasAsync(ct)).ToArray();

        var empresas = await db.Empresas.AsNoTracking()
            .Where(e => permitidas.Contains(e.Id))
            .OrderBy(e => e.RazonSocial)
            .Select(e => new EmpresaMcp(e.Id, e.RazonSocial, e.Rfc,
                e.CertificadoCer != null && e.LlavePrivadaKey != null && e.PasswordLlaveCifrada != null,
                e.GuidEmpresaDalriren.Trim() != ""))
            .ToListAsync(ct);

        // The message is only filled when the user has no allowed companies; otherwise it is an
        // empty string.
        return new ListaEmpresasMcp(empresas,
            empresas.Count == 0 ? AccesoEmpresas.MensajeSinEmpresasAsignadas : string.Empty);
    }

    public async Task<TableroEmpresaMcp?> TableroAsync(
        int? usuarioId, int empresaId, int? anio, int? mes, DateTime hoy, CancellationToken ct)
    {
        var acceso = new AccesoEmpresas(db, usuarioId);
        // Null signals denied access, and the dashboard is then never generated.
        if (!await acceso.PuedeAsync(empresaId, ct)) return null;

        var datos = await tablero.GenerarAsync(empresaId, anio, mes, hoy, ct);
        // FirstAsync throws if no company row has this id.
        var e = await db.Empresas.AsNoTracking()
            .Where(x => x.Id == empresaId)
            .Select(x => new { x.RazonSocial, x.Rfc })
            .FirstAsync(ct);

        // Zip pairs the net and VAT rows by position and stops at the shorter list, so both must
        // be in the same month order.
        var meses = datos.Netos.Zip(datos.Iva, (n, i) =>
            new MesMcp(n.Mes, n.NetoEmitidos, n.NetoRecibidos(true), i.Trasladado,
                i.Acreditable, i.Diferencia, i.Importacion)).ToList();

        // Totals are summed from the zipped months, so a month dropped by Zip is also left out of
        // them.
        var totales = new TotalesMcp(
            meses.Sum(m => m.NetoEmitidos), meses.Sum(m => m.NetoRecibidos),
            meses.Sum(m => m.IvaTrasladado), meses.Sum(m => m.IvaAcreditable),
            meses.Sum(m => m.IvaDiferencia), meses.Sum(m => m.IvaImportacion));

        return new TableroEmpresaMcp(empresaId, e.RazonSocial, e.Rfc,
            new PeriodoMcp(datos.Anio, datos.Mes,
                DateOnly.FromDateTime(datos.Inicio), DateOnly.FromDateTime(datos.Fin)),
            datos.ConImpuestos, datos.Emitidos, datos.Recibidos, meses, totales,
            datos.Clientes, datos.Proveedores, datos.SinTipoCambio);
    }
}

/// <summary>Resultado de capturar horas desde el MCP.</summary>
public sealed record ResultadoHorasMcp(bool Ok, string Mensaje,
    int? EmpresaId, int? CapturaId = null);

/// <summary>Horas pendientes de una empresa.</summary>
public sealed record HorasPendienteMcp(int EmpresaId, HorasDePendiente Horas);
