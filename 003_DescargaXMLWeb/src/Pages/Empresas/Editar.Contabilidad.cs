using DescargaXML.Core.Acceso;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Web.Pages.Empresas;

public partial class EditarModel
{
    /// <summary>
    /// La sección Contabilidad: las bases de la empresa con su estado, las empresas de Contabilidad que
    /// aún se pueden ligar, la forma de contabilizar, el aviso del último cambio y el avance de la
    /// última revisión del ADD.
    /// </summary>
    private async Task CargarContabilidadAsync(Empresa empresa, CancellationToken ct)
    {
        // Los avisos los deja EjecutarContabilidadAsync antes de su redirección; se leen una sola vez.
        AvisoContabilidad = TempData["ContabilidadAviso"] as string;
        ErrorContabilidad = TempData["ContabilidadError"] as string;
        PoliticaActual = empresa.PoliticaContabilizacion;
        PuedeAdministrar = await new AccesoEmpresas(_db, UsuarioActual.Id(User)).EsAdministradorAsync(ct);

        Contabilidades = (await _bases.ObtenerAsync(empresa, ct)).Bases;

        IReadOnlyList<EmpresaContable> contables;
        try { contables = await _lectorContabilidad.ListarEmpresasContablesAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "No se pudo leer la lista de empresas de Contabilidad.");
            contables = Array.Empty<EmpresaContable>();
        }
        // Solo las que tienen alias y no están ya ligadas a esta empresa.
        var ligadas = Contabilidades.Select(b => b.Alias).ToHashSet(StringComparer.OrdinalIgnoreCase);
        ContablesParaLigar = contables
            .Where(c => !string.IsNullOrWhiteSpace(c.Alias) && !ligadas.Contains(c.Alias!))
            .ToList();

        await CargarRevalidacionAsync(empresa.Id, ct);
    }
}
