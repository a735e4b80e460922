using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Consulta en lectura de los avíos instalacionales: los pendientes
/// <b>abiertos</b> de la instalación, respetando el alcance del rol.
/// </summary>
public static class ConsultaPendientesInstalacion
{
    /// <summary>
    /// ¿Puede este rol ver los avíos instalacionales?
    /// </summary>
    public static bool Ve(RolUsuario rol) => rol is RolUsuario.Administrador or RolUsuario.Supervisor;

    /// <summary>
    /// Abiertos que el rol puede ver. Los avisos de actualización y de
    /// certificado son de interés exclusivo del administrador; el resto de
    /// roles con acceso ve todo lo demás.
    /// </summary>
    public static async Task<IReadOnlyList<AvisoInstalacion>> AbiertosAsync(
        AppDbContext db,
        RolUsuario rol,
        CancellationToken ct)
    {
        // Any role other than Administrador or Supervisor gets an empty list, and the database is
        // not queried.
        if (!Ve(rol))
            return [];

        // The role filter runs in memory on the already ordered list, and Where keeps that order.
        return (await AbiertosAsync(db, ct)).Where(a =>
        {
            if (rol == RolUsuario.Administrador)
                return true;

            // Lo reconoce la clave del tipo, no el texto o el enlace del motivo.
            return a.Tipo is not TipoPendiente.ActualizacionDisponible
                and not TipoPendiente.CertificadoHttpsPorVencer
                and not TipoPendiente.TareaCertificadosSinReportar;
        }).ToList();
    }

    /// <summary>
    /// ¿Hay un aviso de actualización todavía sin cerrar?
    /// </summary>
    public static Task<bool> HayActualizacionAbiertaAsync(AppDbContext db, CancellationToken ct)
    {
        // This ignores role and only asks the database whether such a row exists, without loading
        // any rows.
        return db.PendientesInstalacion
            .AsNoTracking()
            .AnyAsync(p => p.Estado == EstadoPendiente.Abierto
                && p.Tipo == TipoPendiente.ActualizacionDisponible, ct);
    }

    /// <summary>
    /// Los abiertos instalacionales, sin filtro de rol: primero los más
    /// severos y, dentro de cada severidad, los más antiguos.
    /// </summary>
    public static async Task<IReadOnlyList<AvisoInstalacion>> AbiertosAsync(
        AppDbContext db,
        CancellationToken ct)
    {
        // Id breaks ties when severity and first-seen time are equal, so the order stays the same
        // across calls. Higher Severidad values come first.
        return await db.PendientesInstalacion
            .AsNoTracking()
            .Where(p => p.Estado == EstadoPendiente.Abierto)
            .OrderByDescending(p => p.Severidad)
            .ThenBy(p => p.PrimeraVezUtc)
            .ThenBy(p => p.Id)
            .Select(p => new AvisoInstalacion(p.Id, p.Motivo, p.Severidad, p.Enlace, p.PrimeraVezUtc,
                p.Tipo))
            .ToListAsync(ct);
    }
}
