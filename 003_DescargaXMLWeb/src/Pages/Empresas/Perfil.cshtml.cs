/*
 * The page shows one company's fiscal profile. It first awaits the current user's access check for
 * the requested id, answers NotFound when no company row matches, and then reads the manually
 * captured profile and the automatically read data. Both are combined with the current UTC time
 * into a PerfilFiscalVista. PuedeEditar comes from the same AccesoEmpresas instance, so the access
 * check and the administrator check use the same user. The view record also supplies display
 * helpers: placeholder texts for empty values, a fixed date format and an e.firma expiry flag.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using DescargaXML.Core.Acceso;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Empresas;
using DescargaXML.Core.Seguridad;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Web.Pages.Empresas;

public class PerfilModel : PageModel
{
    private readonly AppDbContext _db;
    private readonly PerfilFiscalEmpresaServicio _perfil;
    private readonly TimeProvider _reloj;

    public PerfilModel(AppDbContext db, PerfilFiscalEmpresaServicio perfil, TimeProvider reloj)
    {
        _db = db;
        _perfil = perfil;
        _reloj = reloj;
    }

    public Empresa? Empresa { get; private set; }
    public PerfilFiscalVista? Vista { get; private set; }
    public bool PuedeEditar { get; private set; }

    public async Task<IActionResult> OnGetAsync(int id, CancellationToken ct)
    {
        var acceso = new AccesoEmpresas(_db, UsuarioActual.Id(User));
        // The access check is awaited before any company data is queried.
        await acceso.ExigirAsync(id, ct)!;

        // The entity is read without change tracking because this handler only displays it and
        // never saves it.
        Empresa = await _db.Empresas.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id, ct);
        if (Empresa is null)
        {
            return NotFound();
        }

        PuedeEditar = await acceso.EsAdministradorAsync(ct);

        var manual = PerfilFiscalVista.DesdeManual(await _perfil.LeerManualAsync(id, ct));
        var automatico = await _perfil.LeerAutomaticosAsync(id, ct);
        // The time comes from the injected TimeProvider rather than the system clock and is stored
        // in the view, so tests can fix it.
        Vista = PerfilFiscalVista.Crear(Empresa.Rfc, automatico, manual, _reloj.GetUtcNow().UtcDateTime);

        return Page();
    }
}

/// <summary>
/// El perfil fiscal de una empresa listo para mostrarse: lo leído de forma automática y lo
/// capturado a mano.
/// </summary>
public sealed record PerfilFiscalVista(
    string Rfc,
    bool EsPersonaMoral,
    DatosAutomaticosPerfil Automaticos,
    DatosPerfilFiscal Manuales,
    DateTime AhoraUtc)
{
    public const string SinCapturar = "Sin capturar";

    public const string NoViene = "No viene en la e.firma";

    public static PerfilFiscalVista Crear(
        string rfc, DatosAutomaticosPerfil automaticos, DatosPerfilFiscal manuales, DateTime ahoraUtc)
        => new(rfc, rfc.Length == 12, automaticos, manuales, ahoraUtc);

    /// <summary>Sin registro capturado se devuelve una fila con todos los campos vacíos.</summary>
    public static DatosPerfilFiscal DesdeManual(PerfilFiscalEmpresa? perfil)
        => perfil is null
            ? new DatosPerfilFiscal(null, null, null, null, null, null, null, null, null)
            : new DatosPerfilFiscal(
                perfil.NombreRepresentante, perfil.FechaConstitucion, perfil.NumeroEscritura,
                perfil.Notaria, perfil.RegistroEstatal, perfil.ClaveInfonavit,
                perfil.CorreoContacto, perfil.TelefonoContacto, perfil.Notas);

    public bool EfirmaVencida
        => Automaticos.Efirma is { } e && e.DiasRestantes < 0;

    public static string Fecha(DateTime? fecha)
        => fecha is null ? SinCapturar : fecha.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    public static string Texto(string? texto)
        => string.IsNullOrWhiteSpace(texto) ? SinCapturar : texto;
}
