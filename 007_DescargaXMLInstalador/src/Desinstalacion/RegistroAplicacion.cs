using Pelterio.Actualizaciones.Cliente.Equipo;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Desinstalacion;

/// <summary>
/// La entrada en «Aplicaciones instaladas de Windows». Lo que dice Microsoft
/// sobre el nombre del ejecutable vale aquí igual que para el actualizador:
/// la entrada cuelga de una copia a Program Files.
/// </summary>
public sealed class RegistroAplicacion
{
    private readonly ISistema _sistema;
    private readonly IRegistroDesinstalacion _registro;
    private readonly string _rutaEjecutable;
    private readonly string _carpetaInstalador;

    public RegistroAplicacion(ISistema sistema,IRegistroDesinstalacion registro,string rutaEjecutable,string carpetaInstalador)
    {
        _sistema=sistema;_registro=registro;_rutaEjecutable=rutaEjecutable;_carpetaInstalador=carpetaInstalador;
    }
    /// <summary>
    /// When the process path is null, falls back to Instalar.exe beside the application.
    /// </summary>
    public static RegistroAplicacion Predeterminado(ISistema sistema)=>
        new(sistema,new RegistroDesinstalacionWindows(),
            Environment.ProcessPath??Path.Combine(AppContext.BaseDirectory,"Instalar.exe"),
            @"C:\Program Files\PelterioControlAgent\Instalador");
    /// <summary>No es de su cuenta: que falle no le hace perder lo instalado.</summary>
    public void RegistrarOAvisar(string carpetaSitio,string sitio,string version,IProgress<AvanceInstalacion> p)
    {
        // Any failure only becomes a warning; it never propagates, so the finished install stands.
        try
        {
            var destino=Path.Combine(_carpetaInstalador,"Instalar.exe");
            // Skipped when already running from the target copy, compared case-insensitively, so a
            // file is never copied onto itself.
            if(!string.Equals(Path.GetFullPath(_rutaEjecutable),Path.GetFullPath(destino),StringComparison.OrdinalIgnoreCase))
                _sistema.CopiarArchivo(_rutaEjecutable,destino);
            // Size comes from the site folder, not from the installer copy.
            EntradaDesinstalacion.Registrar(_registro,
                new DatosEntradaDesinstalacion(sitio,version,carpetaSitio,_carpetaInstalador,
                    EntradaDesinstalacion.TamanoKb(carpetaSitio)),DateTime.Now);
            p.Report(AvanceInstalacion.Info($"Control Agent ({sitio}) quedó en Aplicaciones instaladas de Windows."));
        }
        catch(Exception ex)
        {p.Report(AvanceInstalacion.Aviso($"No pude registrar Control Agent en Aplicaciones instaladas: {ex.Message}. Para desinstalarlo, sigue los pasos de LEEME.txt."));}
    }
}
